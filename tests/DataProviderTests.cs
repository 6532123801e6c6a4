/*
 * Drives DataProvider through a driver that records each call it receives in T24drv.log in the
 * temp folder. The tests check both the returned values and the exact bytes logged. OpenProvider
 * initialises on USB and then empties the log, so each log assertion sees only the calls made by
 * that test. In every expected log line the first byte after the call name is the base station.
 * Received packets come back both through PacketArrivedEventHandler and through the per-tag cache
 * that ReadPacket and ReadPacketEx read.
 */
using System;
using System.IO;
using Xunit;
using static T24DataProvider.DataProvider;

namespace T24DataProvider.Tests
{
    /// <summary>
    /// Runs DataProvider against the driver stand-in in stubs/. The tests stay in one class so
    /// that they run one at a time: each new DataProvider removes the other private copies.
    /// </summary>
    public class DataProviderTests
    {
        private static readonly string LogPath = Path.Combine(Path.GetTempPath(), "T24drv.log");

        private static DataProvider OpenProvider()
        {
            DataProvider provider = new DataProvider();
            Assert.Equal(0, provider.Initialise(0, 0));
            // The log is emptied after Initialise, so whatever Initialise itself logs is not part
            // of any expected text.
            File.WriteAllText(LogPath, "");
            return provider;
        }

        private static string ReadLog()
        {
            return File.ReadAllText(LogPath);
        }

        [Fact]
        public void LoadsAPrivateCopyOfTheDriverAndRemovesOlderCopies()
        {
            // A file carrying the driver-copy prefix T196234 plays the part of a copy left by an
            // earlier run. Constructing a DataProvider has to delete it, leaving exactly one file
            // with that prefix.
            string older = Path.Combine(Path.GetTempPath(), "T196234older.tmp");
            File.WriteAllText(older, "");

            new DataProvider();

            Assert.False(File.Exists(older));
            Assert.Single(Directory.GetFiles(Path.GetTempPath(), "T196234*"));
        }

        [Fact]
        public void InitialiseOpensUsbOrSerialPortAndTerminateCloses()
        {
            DataProvider provider = new DataProvider();

            // Port 3 with 9600 opens a serial port, and 0, 0 opens USB; both return 0.
            Assert.Equal(0, provider.Initialise(3, 9600));
            Assert.Equal(0, provider.Initialise(0, 0));
            provider.Terminate();

            // Once Terminate has run, a remote call reports RT_NOBASE.
            Assert.Equal(Response_Type.RT_NOBASE, provider.RemoteWrite(1, 0x100001, 0x20, "A"));
        }

        [Fact]
        public void ReadsBaseStationIdAndVersionsOpeningUsbItself()
        {
            DataProvider provider = new DataProvider();

            // No Initialise call comes first, so BaseStationID has to open USB on its own.
            // DLLVersion and Version report different numbers, 0.5 and 1.0.
            Assert.Equal(0x240101, provider.BaseStationID(1));
            Assert.Equal(0.5f, provider.DLLVersion);
            Assert.Equal(1.0f, provider.Version());
        }

        [Fact]
        public void WritesTheChannelThenCommitsItAndReadsItBack()
        {
            DataProvider provider = OpenProvider();

            Assert.Equal(0, provider.WriteBaseStationChannel(1, 11));

            Assert.Equal(11, provider.ReadBaseStationChannel(1));
            // Channel 11 is written as byte 0B to register 0B. Two writes with no data follow, to
            // registers 18 and 19. The channel read adds no line to the log.
            Assert.Equal("WRITEMODULE 01 0B 0B\nWRITEMODULE 01 18\nWRITEMODULE 01 19\n", ReadLog());
        }

        [Fact]
        public void GroupKeyIsTrimmedAndPaddedOrCutToSixteenBytes()
        {
            DataProvider provider = OpenProvider();
            string key = "";

            Assert.Equal(0, provider.WriteGroupKey(1, "  secret  "));
            Assert.Equal(0, provider.ReadGroupKey(1, ref key));
            // "  secret  " is trimmed to six characters and padded with ten NULs to reach 16. The
            // longer key below is cut to its first 16 characters.
            Assert.Equal("secret" + new string('\0', 10), key);

            provider.WriteGroupKey(1, "0123456789ABCDEFtail");
            provider.ReadGroupKey(1, ref key);
            Assert.Equal("0123456789ABCDEF", key);
        }

        [Fact]
        public void PairingGivesEachNewModuleItsIdAndDataTag()
        {
            DataProvider provider = OpenProvider();
            int id = 0, dataTag = 0, configId = 0, configDataTag = 0;

            Assert.Equal(0, provider.Pair(1, 0, 10, ref id, ref dataTag));
            Assert.Equal(0, provider.PairConfig(1, 1, 10, ref configId, ref configDataTag));

            // Pair and PairConfig each bind a new module, so the two calls give different IDs and
            // data tags.
            Assert.NotEqual(0, id);
            Assert.NotEqual(id, configId);
            Assert.NotEqual(dataTag, configDataTag);
        }

        [Fact]
        public void RemoteSettingIsWrittenAsTextAndReadBack()
        {
            DataProvider provider = OpenProvider();
            int id = 0, dataTag = 0;
            string value = "";
            provider.Pair(1, 0, 10, ref id, ref dataTag);

            Assert.Equal(Response_Type.RT_ACK, provider.RemoteWrite(1, id, 0x20, "AB"));
            Assert.Equal(Response_Type.RT_ACK, provider.RemoteRead(1, id, 0x20, ref value));

            Assert.Equal("AB", value);
            // The setting travels as its bytes 41 42 followed by a zero byte. Only the write shows
            // in the log, and the read returns the text without that zero.
            Assert.Equal("WRITEREMOTE 01 " + id.ToString("X6") + " 20 05 41 42 00\n", ReadLog());
        }

        [Fact]
        public void ModuleThatDoesNotAnswerGivesNoResponse()
        {
            DataProvider provider = OpenProvider();
            string value = "";

            // 0x0ABCDE was never paired, so both directions give RT_NORESPONSE and the read leaves
            // value empty.
            Assert.Equal(Response_Type.RT_NORESPONSE, provider.RemoteWrite(1, 0x0ABCDE, 0x20, "AB"));
            Assert.Equal(Response_Type.RT_NORESPONSE, provider.RemoteRead(1, 0x0ABCDE, 0x20, ref value));
            Assert.Equal("", value);
        }

        [Fact]
        public void WakeSendsCommand32ToTheIdOrToEveryRemote()
        {
            DataProvider provider = OpenProvider();
            int id = 0, dataTag = 0;
            provider.Pair(1, 0, 10, ref id, ref dataTag);

            provider.WakeByID(1, id);
            provider.WakeBroadcast(1);

            // Command 32 goes to the paired ID, and to FFFFFF for the broadcast, each followed by
            // 05 and no data bytes.
            Assert.Equal("WRITEREMOTE 01 " + id.ToString("X6") + " 32 05\nWRITEREMOTE 01 FFFFFF 32 05\n", ReadLog());
        }

        [Fact]
        public void PacketsAreFramedWithTagStatusTypeAndBigEndianValue()
        {
            DataProvider provider = OpenProvider();

            provider.WritePacketString(1, 300, 7, "hi", Data_Type.DT_STRING);
            provider.WritePacketString(1, 300, 0, "A5", Data_Type.DT_INTERFACE);
            provider.WritePacketNumeric(1, 300, 0, 258, Data_Type.DT_UINT16);
            provider.WritePacketNumeric(1, 300, 0, -2, Data_Type.DT_INT32);

            // Each line holds base station 01, then 03, then tag 300 as 01 2C, the status, a type
            // byte and the value big-endian. Type 05 carries the string's bytes. DT_INTERFACE is
            // FF followed by the byte A5 from the hex string. 258 as DT_UINT16 is type 02 with
            // bytes 01 02. -2 as DT_INT32 is type 03 with bytes FF FF FF FE.
            Assert.Equal("WRITEPACKET 01 03 01 2C 07 05 68 69\n"
                + "WRITEPACKET 01 03 01 2C 00 FF A5\n"
                + "WRITEPACKET 01 03 01 2C 00 02 01 02\n"
                + "WRITEPACKET 01 03 01 2C 00 03 FF FF FF FE\n", ReadLog());
        }

        [Fact]
        public void OutOfRangeOrWrongTypeWritesThrow()
        {
            DataProvider provider = OpenProvider();

            // These cases throw ApplicationException: values past the type's range (256 for
            // DT_UINT8, 65536 for DT_UINT16), a fraction for DT_INT32, and a number sent as
            // DT_STRING. Text sent as a numeric type throws ArgumentException. The empty log shows
            // that each check runs before anything is written.
            Assert.Throws<ApplicationException>(() => provider.WritePacketNumeric(1, 300, 0, 256, Data_Type.DT_UINT8));
            Assert.Throws<ApplicationException>(() => provider.WritePacketNumeric(1, 300, 0, 65536, Data_Type.DT_UINT16));
            Assert.Throws<ApplicationException>(() => provider.WritePacketNumeric(1, 300, 0, 1.5, Data_Type.DT_INT32));
            Assert.Throws<ApplicationException>(() => provider.WritePacketNumeric(1, 300, 0, 1, Data_Type.DT_STRING));
            Assert.Throws<ArgumentException>(() => provider.WritePacketString(1, 300, 0, "1", Data_Type.DT_UINT8));
            Assert.Equal("", ReadLog());
        }

        [Fact]
        public void ReceivedPacketRaisesTheEventAndIsCachedPerTag()
        {
            DataProvider provider = OpenProvider();
            string heard = null;
            int heardBaseStation = 0, heardDataTag = 0, heardStatus = 0, heardRSSI = 0, heardCV = 0;
            byte status = 0;
            Int16 rssi = 0, cv = 0;
            bool battLow = true, error = true;
            provider.PacketArrivedEventHandler += (ref byte BaseStation, ref int DataTag, ref string Value, ref byte Status, ref Int16 RSSI, ref Int16 CV, ref bool BattLow, ref bool Error) =>
            {
                heardBaseStation = BaseStation;
                heardDataTag = DataTag;
                heardStatus = Status;
                heard = Value;
                heardRSSI = RSSI;
                heardCV = CV;
            };

            // The handler's values are checked as soon as this call returns, so the event must be
            // raised before WritePacketNumeric finishes. The RSSI of -61 and CV of 100 are the
            // values this driver reports for the echoed packet.
            provider.WritePacketNumeric(1, 0x1234, 9, 100.25, Data_Type.DT_FLOAT);

            Assert.Equal(new[] { 1, 0x1234, 9, -61, 100 }, new[] { heardBaseStation, heardDataTag, heardStatus, heardRSSI, heardCV });
            Assert.Equal(100.25f.ToString(), heard);
            // The same text is cached under tag 0x1234, and every ref output is overwritten. That
            // is why battLow and error, set true beforehand, come back false.
            Assert.Equal(heard, provider.ReadPacketEx(0x1234, 5, ref status, ref rssi, ref cv, ref battLow, ref error));
            Assert.Equal(9, status);
            Assert.Equal(-61, rssi);
            Assert.Equal(100, cv);
            Assert.False(battLow);
            Assert.False(error);
        }

        [Theory]
        [InlineData(Data_Type.DT_UINT8, "200")]
        [InlineData(Data_Type.DT_UINT16, "65000")]
        [InlineData(Data_Type.DT_INT32, "-2")]
        public void EachNumericTypeIsDecodedWithItsRssiAndCv(Data_Type DataType, string Value)
        {
            DataProvider provider = OpenProvider();
            byte status = 0;
            Int16 rssi = 0, cv = 0;
            bool battLow = false, error = false;

            // Value is parsed to a double and written as DataType. ReadPacketEx has to give back
            // the same text, so each decoder formats its type without a fraction or extra digits.
            provider.WritePacketNumeric(1, 40, 0, double.Parse(Value), DataType);

            Assert.Equal(Value, provider.ReadPacketEx(40, 5, ref status, ref rssi, ref cv, ref battLow, ref error));
            Assert.Equal(-61, rssi);
            Assert.Equal(100, cv);
        }

        [Fact]
        public void StringPacketIsDecodedUpToTheTrailer()
        {
            DataProvider provider = OpenProvider();

            provider.WritePacketString(1, 41, 0, "hello", Data_Type.DT_STRING);

            // Only the characters before the packet's trailer are returned, so the text comes back
            // exactly as written.
            Assert.Equal("hello", provider.ReadPacket(41, 5));
        }

        [Fact]
        public void ReadPacketGivesEmptyForStaleOrUnheardTagsAndRejectsTagsOutOfRange()
        {
            DataProvider provider = OpenProvider();
            byte status = 0;
            Int16 rssi = 0, cv = 0;
            bool battLow = false, error = false;

            // A tag that has never been heard gives an empty string rather than throwing.
            Assert.Equal("", provider.ReadPacket(42, 5));
            provider.WritePacketNumeric(1, 42, 0, 7, Data_Type.DT_UINT8);
            System.Threading.Thread.Sleep(20);
            // After the 20 ms sleep, an age limit of 0 treats the cached value as stale, while a
            // limit of 5 still returns it.
            Assert.Equal("", provider.ReadPacket(42, 0));
            Assert.Equal("7", provider.ReadPacket(42, 5));

            // Tag 65536 and tag -1 are both rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => provider.ReadPacket(65536, 5));
            Assert.Throws<ArgumentException>(() => provider.ReadPacketEx(-1, 5, ref status, ref rssi, ref cv, ref battLow, ref error));
        }

        [Fact]
        public void SleepPauseAndStayAwakeAreAnsweredOnTheNextMatchingPacket()
        {
            DataProvider provider = OpenProvider();

            // A packet on tag 0 with nothing pending is logged alone. A sleep or pause set for a
            // tag is answered by one extra packet to that tag right after the tag's next packet.
            // That extra packet has type FF with value 01 for sleep and 02 for pause.
            provider.WritePacketNumeric(1, 0, 0, 1, Data_Type.DT_UINT8);
            provider.SleepByDataTag(5);
            provider.PauseByDataTag(6);
            provider.WritePacketNumeric(1, 5, 0, 1, Data_Type.DT_UINT8);
            provider.WritePacketNumeric(1, 6, 0, 1, Data_Type.DT_UINT8);
            // The stay-awake broadcast is answered once, after the next packet on any tag, by a
            // packet to tag FFFF with value 03. The second packet on tag 7 gets no reply.
            // BroadcastSleep then answers the next packet on that packet's own tag, here 8, with
            // value 01.
            provider.BroadcastStayAwake();
            provider.WritePacketNumeric(1, 7, 0, 1, Data_Type.DT_UINT8);
            provider.WritePacketNumeric(1, 7, 0, 1, Data_Type.DT_UINT8);
            provider.BroadcastSleep();
            provider.WritePacketNumeric(1, 8, 0, 1, Data_Type.DT_UINT8);

            Assert.Equal("WRITEPACKET 01 03 00 00 00 01 01\n"
                + "WRITEPACKET 01 03 00 05 00 01 01\nWRITEPACKET 01 03 00 05 00 FF 01\n"
                + "WRITEPACKET 01 03 00 06 00 01 01\nWRITEPACKET 01 03 00 06 00 FF 02\n"
                + "WRITEPACKET 01 03 00 07 00 01 01\nWRITEPACKET 01 03 FF FF 00 FF 03\n"
                + "WRITEPACKET 01 03 00 07 00 01 01\n"
                + "WRITEPACKET 01 03 00 08 00 01 01\nWRITEPACKET 01 03 00 08 00 FF 01\n", ReadLog());
        }

        [Fact]
        public void DecodeSAFSplitsBigEndianSamplesAndTimestamp()
        {
            DataProvider provider = new DataProvider();
            int timestamp = 0;
            float[] values = null;

            // Two four-byte big-endian samples, 00 00 00 05 and FF FF FF FE, decode to 5 and -2.
            // The last two bytes, 01 02, give the timestamp 258.
            provider.DecodeSAF(new string(new char[] { '\0', '\0', '\0', (char)5, (char)0xFF, (char)0xFF, (char)0xFF, (char)0xFE, (char)1, (char)2 }), ref timestamp, ref values);

            Assert.Equal(new float[] { 5, -2 }, values);
            Assert.Equal(258, timestamp);
        }
    }
}
