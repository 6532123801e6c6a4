/*
 * Wraps a native radio driver loaded from a temporary copy of T24drv.dll, and keeps the latest
 * reading of every 16-bit data tag in arrays indexed by tag. Initialise registers PacketReceived
 * as the driver callback and then opens the USB or serial port. Most other calls open USB on first
 * use through the shared portOpened flag. Each incoming data packet is parsed by ProcessDataPacket
 * into the per-tag arrays and raised through PacketArrivedEventHandler. ReadPacket and
 * ReadPacketEx later read those arrays. Sleep, pause and stay-awake requests are only stored, then
 * answered to the next data packet that arrives before they expire.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace T24DataProvider
{
    public class DataProvider
    {
        #region Private variables

        /// <summary>
        /// Set by the lazy-open blocks after calling OPENUSB, and by Initialise only when the open
        /// returns 0. Terminate clears it, so the next call opens USB again.
        /// </summary>
        private bool portOpened = false;
        /// <summary>
        /// Native function pointer for PacketReceived, handed to INIT by reference.
        /// </summary>
        private IntPtr CallbackAddress;
        /// <summary>
        /// Path of the temporary copy of the driver that ModuleImports loads.
        /// </summary>
        private string dllNewLocation = "";
        private ModuleImports library;
        /// <summary>
        /// Both the lifetime of a pending request and the least gap between two stay-awake replies
        /// for one tag.
        /// </summary>
        private int timeoutMilliseconds = 5000;

        /// <summary>
        /// Per-tag arrays sized 65536, one slot for every value of the two-byte tag. They are
        /// written inside the driver callback and read by ReadPacket and ReadPacketEx.
        /// </summary>
        private byte[] gBaseStation = new byte[65536];
        private string[] gValues = new string[65536];
        private byte[] gStatus = new byte[65536];
        private Int16[] gRSSI = new Int16[65536];
        private Int16[] gCV = new Int16[65536];
        private bool[] gBattLow = new bool[65536];
        private bool[] gError = new bool[65536];

        /// <summary>
        /// Whole-millisecond time of each tag's last data packet. A tag never heard from keeps 0,
        /// so its age is the full clock value and ReadPacket returns "".
        /// </summary>
        private double[] gLastContact = new double[65536];
        /// <summary>
        /// Time of the last stay-awake reply sent to each tag, so that a tag gets at most one reply
        /// per timeoutMilliseconds.
        /// </summary>
        private double[] gLastStayawake = new double[65536];
        /// <summary>
        /// These hold pending local commands that are answered on the next data packet. A value of
        /// 65535 means every tag, and -1 means none. Each counter holds the time the request was
        /// made, and CheckAndResetFlags clears the request once timeoutMilliseconds has passed.
        /// </summary>
        private int DoDPSleep = -1;
        private double DoDPSleepCounter;
        /// <summary>
        /// Lasts 200 ms longer than the other requests; see CheckAndResetFlags.
        /// </summary>
        private bool DoDPStayAwake;
        private double DoDPStayAwakeCounter;
        private int DoDPPause = -1;
        private double DoDPPauseCounter;

        #endregion Private variables

        public DataProvider()
        {
            // The driver is looked for in the 32-bit system folder and in the application folder.
            string dllLocation86 = System.Environment.GetFolderPath(System.Environment.SpecialFolder.SystemX86) + "\\T24drv.dll";
            string dllLocationPublish = AppDomain.CurrentDomain.BaseDirectory + "T24drv.dll";
            bool dllExists86 = File.Exists(dllLocation86);
            bool dllExistsPublish = File.Exists(dllLocationPublish);

            if (!dllExistsPublish && !dllExists86)
            {
                throw new FileNotFoundException("The required driver file T24drv.dll not found");
            }

            // Ticks make the temporary name differ on each construction, and the fixed prefix lets
            // the cleanup call find earlier copies.
            dllNewLocation = Path.GetTempPath() + "T196234" + DateTime.Now.Ticks + ".tmp";

            //Clean up
            Helpers.DeleteAllTemporary(Path.GetTempPath(), "T196234");

            // The copy in the application folder wins when both copies exist.
            File.Copy(dllExistsPublish ? dllLocationPublish : dllLocation86, dllNewLocation, true);

            library = new ModuleImports(dllNewLocation);
        }

        /// <summary>
        /// Reads module register 0x03 and turns the reply, from offset 0, into an ID. A nonzero
        /// read result returns 0.
        /// </summary>
        public int BaseStationID(byte BaseStation)
        {
            if (!portOpened)
            {
                library.OPENUSB();
                portOpened = true;
            }

            int retVal = 0;
            Byte[] reply = new byte[128];
            UInt32 length = 0;

            if (library.READMODULE(BaseStation, 0x03, ref reply, ref length) == 0)
            {
                retVal = Helpers.ByteArray2ID(reply, 0);
            }

            return retVal;
        }

        public float DLLVersion
        {
            get {
                if (!portOpened)
                {
                    library.OPENUSB();
                    portOpened = true;
                }

                return library.DLLV();
            }
        }

        /// <summary>
        /// Reads module register 0x0B and returns the first reply byte, or 0 when the read fails.
        /// </summary>
        public byte ReadBaseStationChannel(byte BaseStation)
        {
            if (!portOpened)
            {
                library.OPENUSB();
                portOpened = true;
            }

            Byte[] reply = new byte[128];
            UInt32 length = 0;

            if (library.READMODULE(BaseStation, 0x0B, ref reply, ref length) == 0)
            {
                return reply[0];
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Writes the channel to register 0x0B, then sends 0x18 and, after 500 ms, 0x19, both with
        /// zero length. The first nonzero code stops the sequence and is returned. WriteGroupKey
        /// uses the same sequence.
        /// </summary>
        public Int16 WriteBaseStationChannel(byte BaseStation, byte NewChannel)
        {
            byte[] Data = new byte[128];

            if (!portOpened)
            {
                library.OPENUSB();
                portOpened = true;
            }

            UInt32 length = 1;

            Data[0] = NewChannel;

            Int16 rval = library.WRITEMODULE(BaseStation, 0x0B, ref Data, length);

            if (rval != 0)
            {
                return rval;
            }

            length = 0;
            Data = new byte[128];
            Data[0] = 0;

            rval = library.WRITEMODULE(BaseStation, 0x18, ref Data, length);

            if (rval != 0)
            {
                return rval;
            }

            System.Threading.Thread.Sleep(500);

            length = 0;
            Data = new byte[128];
            Data[0] = 0;

            rval = library.WRITEMODULE(BaseStation, 0x19, ref Data, length);

            return rval;
        }

        public Response_Type RemoteWrite(byte BaseStation, int ID, byte Command, string NewValue)
        {
            UInt32 NodeID = (UInt32)ID;

            // Frame is the DT_STRING type byte, the ASCII text and a closing zero. For "AB" that
            // is 05 41 42 00, four bytes, matching NewValue.Length + 2.
            Byte[] Data = System.Text.Encoding.ASCII.GetBytes(Char.ConvertFromUtf32((int)Data_Type.DT_STRING) + NewValue + Char.ConvertFromUtf32(0x00));

            UInt32 dataByteCount = (UInt32)(NewValue.Length + 2);

            UInt32 forceNoEncrypt = 0;
            UInt32 flags = 0;
            UInt32 busyRetryAttempt = 0;

            int sendResult = library.WRITEREMOTE(BaseStation, NodeID, Command, ref Data, dataByteCount, ref forceNoEncrypt, ref flags, ref busyRetryAttempt);

            // 100 is raised as an exception. Any other code is cast straight to Response_Type, so
            // codes above 4 become undeclared enum values.
            if (sendResult == 100)
            {
                throw new ApplicationException("Internal error!");
            }

            return (Response_Type)sendResult;
        }

        public Response_Type RemoteRead(byte BaseStation, int ID, byte Command, ref string Value)
        {
            string DataDecoded = "";
            Byte[] DataBytes = new byte[128];
            // Value is cleared first, so it is "" when the reply is empty.
            Value = "";

            UInt32 NodeID = (UInt32)ID;
            UInt32 ByteCount = 0;
            UInt32 forceNoEncrypt = 0;
            UInt32 retryAttempts = 0;
            UInt32 flags = 0;

            int rval = library.READREMOTE(BaseStation, NodeID, Command, ref DataBytes, ref ByteCount, ref forceNoEncrypt, ref retryAttempts, ref flags);

            if (rval == 100)
            {
                throw new ApplicationException("Internal error!");
            }

            // The text comes back through the out parameter. DecodeB's return value is not used
            // here.
            DecodeB(DataBytes, (int)ByteCount, out DataDecoded);
            Value = DataDecoded;

            return (Response_Type)rval;
        }

        /// <summary>
        /// Byte 0's low nibble selects the type, and multi-byte numbers follow big-endian from byte
        /// 1. The result is written to Response, while the return value is always "". Length 0
        /// leaves Response empty.
        /// </summary>
        private string DecodeB(Byte[] ByteArray, int Length, out string Response)
        {
            Response = "";
            string retVal = "";
            int dataType = 0;

            if (Length == 0)
            {
                return retVal;
            }

            dataType = ByteArray[0] & 0x0F;

            switch ((Data_Type)dataType)
            {
                case Data_Type.DT_UINT8:
                    //byte
                    Response = ByteArray[1].ToString();
                    break;
                case Data_Type.DT_UINT16:
                    //16-bit unsigned integer
                    Response = BitConverter.ToUInt16(Helpers.ReverseArray(ByteArray, 1, Length - 1), 0).ToString();
                    break;
                case Data_Type.DT_INT32:
                    //32-bit signed integer
                    Response = BitConverter.ToInt32(Helpers.ReverseArray(ByteArray, 1, Length - 1), 0).ToString();
                    break;
                case Data_Type.DT_FLOAT:
                    //ieee float
                    Response = BitConverter.ToSingle(Helpers.ReverseArray(ByteArray, 1, Length - 1), 0).ToString();
                    break;
                case Data_Type.DT_STRING:
                    //string
                    int x = Array.IndexOf(ByteArray, (byte)0);
                    Response = System.Text.Encoding.ASCII.GetString(ByteArray, 1, x - 1);
                    break;
                case Data_Type.DT_BINARY:
                    //binary
                    Response = BitConverter.ToString(ByteArray, 1, Length - 1).Replace("-", "");
                    break;
                default:
                    retVal = "";
                    break;
            }

            return retVal;
        }

        private static double GetMilliseconds()
        {
            // Integer division of local-clock ticks, so whole milliseconds. Changing the system
            // clock shifts every timeout measured with it.
            return DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
        }

        /// <summary>
        /// Port 0 opens USB, and any other value opens that serial port at Baudrate. The callback
        /// is registered before the port is opened.
        /// </summary>
        public Int16 Initialise(int Port, int Baudrate)
        {
            CallBack deleg = new CallBack(PacketReceived);
            // The handle is never freed, which keeps the delegate alive for as long as the driver
            // may call the pointer.
            GCHandle.Alloc(deleg);
            CallbackAddress = Marshal.GetFunctionPointerForDelegate(deleg);

            library.INIT(ref CallbackAddress);

            Int16 result;

            if (Port == 0)
            {
                result = library.OPENUSB();
            }
            else
            {
                result = library.OPENPORT(Port, Baudrate);
            }

            if (result == 0 && !portOpened)
            {
                portOpened = true;
            }

            return result;
        }

        public event PacketArrived PacketArrivedEventHandler;

        //Callback (event) procedure
        private void PacketReceived([MarshalAs(UnmanagedType.SysInt)] ref IntPtr Data, [MarshalAs(UnmanagedType.I4)] ref int Length)
        {
            int _byteCount = Length;
            byte[] Bytes = new byte[_byteCount];

            // Copies Length bytes from the native buffer into a managed array before parsing.
            Marshal.Copy(Data, Bytes, 0, _byteCount);

            PacketRxRec re;

            Helpers.DebugConsole("Packet Received - length: " + Bytes.Length);
            // When the base station byte is 255, ProcessDataPacket still returns true, so the
            // event is raised with a default record: null value and zero fields.
            if (ProcessDataPacket(Bytes, out re))
            {
                //raise the bubble event to the client
                PacketArrived handler = PacketArrivedEventHandler;
                if (handler != null)
                {
                    handler.Invoke(ref re.BaseStation, ref re.DataTag, ref re.ValStr, ref re.Status, ref re.RSSI, ref re.CV, ref re.LowBatt, ref re.Err);
                }
            }
        }

        /// <summary>
        /// Carries one parsed packet to the event, whose handler gets each field by reference.
        /// </summary>
        internal class PacketRxRec
        {
            internal byte BaseStation;
            internal int DataTag;

            internal string ValStr;
            internal byte Status;
            internal Int16 RSSI;
            internal Int16 CV;
            internal bool LowBatt;
            internal bool Err;
        }

        /// <summary>
        /// Packet layout: byte 2 is the base station; byte 3 holds the kind in bits 0-4 (3 means
        /// data), low battery in bit 6 and error in bit 7; bytes 4-5 are the big-endian tag; byte 6
        /// is status; byte 7's low nibble is the type; then the value and a 4-byte trailer holding
        /// RSSI and CV. Any exception becomes "Malformed packet data".
        /// </summary>
        private bool ProcessDataPacket(Byte[] callbackBytes, out PacketRxRec ReturnRecord)
        {
            bool bResult = false;
            ReturnRecord = new PacketRxRec();

            try
            {
                int lDataTag;
                int ndat = callbackBytes.Length;
                string packetText = "";
                string valueText = "";
                Int16 lRSSI = 0;
                Int16 lCV = 0;
                byte flags = 0;
                string Response = "";

                // Stale requests expire before this packet can answer them.
                CheckAndResetFlags();

                // Byte 3 is read before the length test, so a packet of fewer than 4 bytes throws
                // and ends as a malformed-packet error.
                if ((callbackBytes[3] & 0x1F) == 0x03 && callbackBytes.Length >= 13)
                {
                    // For example bytes 01 2C give tag 300.
                    lDataTag = callbackBytes[4] * 256 + callbackBytes[5];

                    // Stored even when the base station is 255, which skips the rest.
                    gBaseStation[lDataTag] = callbackBytes[2];

                    if (callbackBytes[2] < 255)
                    {
                        // Answer a pending sleep, pause or stay-awake request.
                        if (lDataTag == DoDPSleep || DoDPSleep == 65535)
                        {
                            // Only one request is answered per packet: sleep first, then pause,
                            // then stay-awake. Each reply is a DT_INTERFACE byte, 1 for sleep and
                            // 2 for pause.
                            WritePacketNumeric(gBaseStation[lDataTag], lDataTag, 0, 1, Data_Type.DT_INTERFACE);
                        }
                        else if (lDataTag == DoDPPause || DoDPPause == 65535)
                        {
                            WritePacketNumeric(gBaseStation[lDataTag], lDataTag, 0, 2, Data_Type.DT_INTERFACE);
                        }
                        else if (DoDPStayAwake)
                        {
                            if (GetMilliseconds() - gLastStayawake[lDataTag] >= timeoutMilliseconds)
                            {
                                // Value 3 is addressed to tag 65535, but the rate limit uses this
                                // tag's own slot in gLastStayawake.
                                WritePacketNumeric(gBaseStation[lDataTag], 65535, 0, 3, Data_Type.DT_INTERFACE);
                                gLastStayawake[lDataTag] = GetMilliseconds();
                            }
                        }

                        // For string and binary types the value is bytes 8 up to the 4-byte
                        // trailer, read through ISO-8859-1, one character per byte.
                        packetText = System.Text.Encoding.GetEncoding(28591).GetString(callbackBytes);
                        // Drops the 8 header bytes; the next line drops the 4 trailer bytes. A
                        // 13-byte packet leaves one character.
                        valueText = packetText.Substring(8);
                        valueText = valueText.Substring(0, valueText.Length - 4);

                        // Numeric types need the exact packet length (13, 14 or 16 bytes), or
                        // Response stays "". An unknown type returns false at once, so no event is
                        // raised and the second flag check is skipped.
                        switch ((Data_Type)(callbackBytes[7] & 0x0F))
                        {
                            case Data_Type.DT_NONE:
                                Response = "";
                                break;
                            case Data_Type.DT_UINT8:
                                if (ndat == 13)
                                {
                                    Response = callbackBytes[8].ToString();
                                }
                                break;
                            case Data_Type.DT_UINT16:
                                if (ndat == 14)
                                {
                                    // Bytes 01 00 give 256.
                                    UInt16 tmp = BitConverter.ToUInt16(Helpers.ReverseArray(callbackBytes, 8, 2), 0);
                                    Response = tmp.ToString();
                                }
                                break;
                            case Data_Type.DT_INT32:
                                if (ndat == 16)
                                {
                                    Int32 tmp = BitConverter.ToInt32(Helpers.ReverseArray(callbackBytes, 8, 4), 0);
                                    Response = tmp.ToString();
                                }
                                break;
                            case Data_Type.DT_FLOAT:
                                if (ndat == 16)
                                {
                                    float tmp = BitConverter.ToSingle(Helpers.ReverseArray(callbackBytes, 8, 4), 0);
                                    Response = tmp.ToString();
                                }
                                break;
                            case Data_Type.DT_STRING:
                            case Data_Type.DT_BINARY:
                                Response = valueText;
                                break;
                            default:
                                return false;
                        }

                        gValues[lDataTag] = Response;
                        gStatus[lDataTag] = callbackBytes[6];

                        // With ISO-8859-1 the text has one character per byte, so
                        // packetText.Length is the packet length and this reads the byte 4 from
                        // the end.
                        lRSSI = callbackBytes[packetText.Length - 4];

                        if (lRSSI > 127)
                        {
                            // Converts the byte to a signed value: 246 gives ((245) ^ 255) * -1 =
                            // -10. The following subtraction makes that -55, and a byte of 20
                            // becomes -25.
                            lRSSI = (Int16)(((lRSSI - 1) ^ 0xFF) * -1);
                        }

                        lRSSI -= 45;
                        gRSSI[lDataTag] = lRSSI;
                        // CV is the low 7 bits of the byte 3 from the end.
                        lCV = (Int16)(callbackBytes[packetText.Length - 3] & 0x7F);
                        gCV[lDataTag] = lCV;
                        flags = callbackBytes[3];
                        gBattLow[lDataTag] = (flags & 0x40) == 0x40;
                        gError[lDataTag] = (flags & 0x80) == 0x80;
                        gLastContact[lDataTag] = GetMilliseconds();

                        //Set up the return record
                        ReturnRecord.BaseStation = gBaseStation[lDataTag];
                        ReturnRecord.ValStr = gValues[lDataTag];
                        ReturnRecord.CV = gCV[lDataTag];
                        ReturnRecord.DataTag = lDataTag;
                        ReturnRecord.Err = gError[lDataTag];
                        ReturnRecord.LowBatt = gBattLow[lDataTag];
                        ReturnRecord.Status = gStatus[lDataTag];
                        ReturnRecord.RSSI = gRSSI[lDataTag];
                    }

                    bResult = true;
                }
                else
                {
                    Helpers.DebugConsole("Callback no data");
                }

                CheckAndResetFlags();

                Helpers.DebugConsole("DoDPSleep value: " + DoDPSleep + " DoDPPause value: " + DoDPPause + " KeepStayAwake: " + DoDPStayAwake.ToString());
            }
            catch (Exception)
            {
                // The original exception is dropped, including an ApplicationException thrown
                // while sending a reply.
                throw new Exception("Malformed packet data");
            }
            return bResult;
        }

        /// <summary>
        /// Each request expires once its age passes timeoutMilliseconds. A sleep requested at 1000
        /// ms with a 5000 ms timeout is cleared by a packet arriving after 6000 ms, and stay-awake
        /// lasts 5200 ms.
        /// </summary>
        private void CheckAndResetFlags()
        {
            if (GetMilliseconds() > DoDPSleepCounter + timeoutMilliseconds)
            {
                DoDPSleep = -1;
            }

            if (GetMilliseconds() > DoDPPauseCounter + timeoutMilliseconds)
            {
                DoDPPause = -1;
            }

            if (GetMilliseconds() > DoDPStayAwakeCounter + timeoutMilliseconds + 200)
            {
                DoDPStayAwake = false;
            }
        }

        /// <summary>
        /// Timeout is in seconds, compared against a fractional age: a last contact 2500 ms ago
        /// with Timeout 2 gives 2.5 &gt; 2, so "" is returned. The range check runs before any
        /// array index.
        /// </summary>
        public string ReadPacket(int DataTag, int Timeout)
        {
            if (DataTag < 0 || DataTag > 65535)
            {
                throw new ArgumentException("The DataTag value is out of range");
            }

            if ((GetMilliseconds() - gLastContact[DataTag]) / 1000 > Timeout)
            {
                return "";
            }
            else
            {
                return gValues[DataTag];
            }
        }

        public string ReadPacketEx(int DataTag, int Timeout, ref byte Status, ref Int16 RSSI, ref Int16 CV, ref bool BattLow, ref bool Error)
        {
            if (DataTag < 0 || DataTag > 65535)
            {
                throw new ArgumentException("The DataTag value is out of range");
            }

            // When the reading is too old, the ref parameters are left as the caller passed them.
            if ((GetMilliseconds() - gLastContact[DataTag]) / 1000 > Timeout)
            {
                return "";
            }
            else
            {
                Status = gStatus[DataTag];
                RSSI = gRSSI[DataTag];
                CV = gCV[DataTag];
                BattLow = gBattLow[DataTag];
                Error = gError[DataTag];

                return gValues[DataTag];
            }
        }

        /// <summary>
        /// Sends nothing itself; ProcessDataPacket answers packets while the flag lasts.
        /// </summary>
        public void BroadcastStayAwake()
        {
            DoDPStayAwake = true;
            DoDPStayAwakeCounter = GetMilliseconds();
        }

        public void BroadcastSleep()
        {
            // 65535 matches every tag. There is only one sleep slot, so a later SleepByDataTag
            // replaces this request.
            DoDPSleep = 65535;
            DoDPSleepCounter = GetMilliseconds();
        }

        public void PauseByDataTag(int DataTag)
        {
            // Only one pause can be pending; a new call replaces the previous tag.
            DoDPPause = DataTag;
            DoDPPauseCounter = GetMilliseconds();
        }

        public void SleepByDataTag(int DataTag)
        {
            DoDPSleep = DataTag;
            DoDPSleepCounter = GetMilliseconds();
        }

        public float Version()
        {
            Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

            //You can specify up to 4 numbered parts for a version.For example, if you specify[assembly: AssemblyVersion("2.0")], when you build with default settings, the version number in the compiled assembly is 2.0.0.0.
            return v.Major + v.Minor / (float)Math.Pow(10, v.Minor.ToString().Length);
        }

        public void Terminate()
        {
            try
            {
                // Errors from CLOSEPORT are swallowed. If it throws, portOpened stays true.
                library.CLOSEPORT();
                portOpened = false;
            }
            catch (Exception)
            { }
        }

        public int Pair(byte BaseStation, byte UseRemoteSettings, byte Duration, ref int ID, ref int DataTag)
        {
            if (!portOpened)
            {
                library.OPENUSB();
                portOpened = true;
            }

            UInt32 rid = default(UInt32);
            UInt32 rdatatag = default(UInt32);

            // 0x00 is the only difference from PairConfig, which passes 0x01. ID and DataTag
            // receive what the driver returns, cast to int.
            short rval = library.DOBIND(BaseStation, UseRemoteSettings, 0x00, Duration, ref rid, ref rdatatag);

            ID = (int)rid;
            DataTag = (int)rdatatag;

            return rval;
        }

        public int PairConfig(byte BaseStation, byte UseRemoteSettings, byte Duration, ref int ID, ref int DataTag)
        {
            if (!portOpened)
            {
                library.OPENUSB();
                portOpened = true;
            }

            UInt32 rid = default(UInt32);
            UInt32 rdatatag = default(UInt32);

            short rval = library.DOBIND(BaseStation, UseRemoteSettings, 0x01, Duration, ref rid, ref rdatatag);

            ID = (int)rid;
            DataTag = (int)rdatatag;

            return rval;
        }

        /// <summary>
        /// Builds the frame 03, tag high, tag low, status, type, payload and sends it with
        /// WRITEPACKET. Tag 300 gives 03 01 2C. The driver's result code is only logged.
        /// </summary>
        public void WritePacketString(byte BaseStation, int DataTag, byte Status, string Value, Data_Type DataType)
        {
            byte[] data = null;

            System.Collections.Generic.List<byte> bytes = new System.Collections.Generic.List<byte>();

            if (DataType == Data_Type.DT_NONE || DataType == Data_Type.DT_STRING || DataType == Data_Type.DT_BINARY || DataType == Data_Type.DT_INTERFACE)
            {
                bytes.Add(3);

                // Only the low 16 bits of DataTag are kept.
                byte hi = (byte)((DataTag & 0xFF00) / 256);
                byte lo = (byte)(DataTag & 0xFF);

                bytes.Add(hi);
                bytes.Add(lo);

                bytes.Add(Status);
                bytes.Add((byte)DataType);

                switch (DataType)
                {
                    case Data_Type.DT_NONE:
                    case Data_Type.DT_INTERFACE:
                        // Value is parsed as one hex byte, so "1F" gives 31. Non-hex text or
                        // values over FF throw here.
                        bytes.Add(Convert.ToByte(Value, 16));
                        break;

                    default:
                        bytes.AddRange(System.Text.Encoding.ASCII.GetBytes(Value));
                        break;
                }

                data = bytes.ToArray();

                int resultCode = library.WRITEPACKET(BaseStation, ref data, data.Length);

                Helpers.DebugConsole("WRITEPACKET : " + BitConverter.ToString(data) + "   error code : " + resultCode);

            }
            else
            {
                throw new ArgumentException("Invalid DataType! Type must be DT_STRING or DT_BINARY or DT_NONE!");
            }
        }

        public void WakeByID(byte BaseStation, int ID)
        {
            // An empty value sends just the DT_STRING type byte, with no closing zero.
            PWrite(BaseStation, ID, 0x32, Data_Type.DT_STRING, "");
        }

        private int PWrite(byte BaseStation, int ID, byte Command, Data_Type DataType, string NewValue)
        {
            long length = 0;
            byte[] data = null;

            // One type byte plus one byte per character, read in ISO-8859-1.
            length = NewValue.Length + 1;

            data = System.Text.Encoding.GetEncoding(28591).GetBytes(Char.ConvertFromUtf32((int)DataType) + NewValue);

            int rval = 99;

            // WRITEREMOTE is repeated for as long as it returns 99, with fresh zeroed reference
            // arguments on each try.
            while (rval == 99)
            {
                UInt32 flags = default(UInt32);
                UInt32 force_no_encrypt = default(UInt32);
                UInt32 busy_retry_attempts = default(UInt32);

                rval = library.WRITEREMOTE(BaseStation, (UInt32)ID, Command, ref data, (UInt32)length, ref flags, ref force_no_encrypt, ref busy_retry_attempts);
            }

            return rval;
        }

        /// <summary>
        /// Uses the same header as WritePacketString. Numbers go out big-endian, and every error,
        /// including range errors, is rethrown as ApplicationException.
        /// </summary>
        public void WritePacketNumeric(byte BaseStation, int DataTag, byte Status, double Value, Data_Type DataType)
        {
            byte[] data = null;

            System.Collections.Generic.List<byte> bytes = new System.Collections.Generic.List<byte>();

            try
            {
                if (DataType == Data_Type.DT_UINT8 || DataType == Data_Type.DT_UINT16 || DataType == Data_Type.DT_INT32 || DataType == Data_Type.DT_FLOAT || DataType == Data_Type.DT_INTERFACE)
                {
                    bytes.Add(3);
                    byte hi = (byte)((DataTag & 0xFF00) / 256);
                    byte lo = (byte)(DataTag & 0xFF);

                    bytes.Add(hi);
                    bytes.Add(lo);
                    bytes.Add(Status);
                    bytes.Add((byte)DataType);

                    switch (DataType)
                    {
                        case Data_Type.DT_UINT8:
                        case Data_Type.DT_INTERFACE:
                            //check range

                            if (Value < 0 || Value > 255)
                            {
                                throw new ArgumentException("Value invalid for DT_UINT8!");
                            }

                            // The cast drops any fraction, so 12.7 is sent as 12.
                            bytes.Add((byte)Value);
                            break;

                        case Data_Type.DT_UINT16:
                            //check range

                            if (Value < 0 || Value > 65535)
                            {
                                throw new ArgumentException("Value invalid for DT_UINT16!");
                            }

                            // 1000 is sent as 03 E8.
                            bytes.Add((byte)((((int)Value) & 0xFF00) / 256));
                            bytes.Add((byte)(((int)Value) & 0x00FF));
                            break;

                        case Data_Type.DT_INT32:
                            //check range

                            if (Value < Math.Pow(-2, 31) || Value > Math.Pow(2, 31))
                            {
                                throw new ArgumentException("Value invalid for DT_INT32!");
                            }

                            // The value goes through ToString and int.Parse, so a non-integer such
                            // as 1.5 fails and is reported by the catch below.
                            byte[] tmpVal0 = BitConverter.GetBytes(int.Parse(Value.ToString()));
                            bytes.Add(tmpVal0[3]);
                            bytes.Add(tmpVal0[2]);
                            bytes.Add(tmpVal0[1]);
                            bytes.Add(tmpVal0[0]);
                            break;

                        case Data_Type.DT_FLOAT:
                            byte[] tmpVal1 = BitConverter.GetBytes(float.Parse(Value.ToString()));
                            // Bytes are reversed from host order to big-endian, as for DT_INT32.
                            bytes.Add(tmpVal1[3]);
                            bytes.Add(tmpVal1[2]);
                            bytes.Add(tmpVal1[1]);
                            bytes.Add(tmpVal1[0]);
                            break;
                    }

                    data = bytes.ToArray();

                    library.WRITEPACKET(BaseStation, ref data, data.Length);
                }
                else
                {
                    throw new ArgumentException("Invalid DataType! Type must be DT_UINT8, DT_UINT16, DT_INT32 or DT_FLOAT!");
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Malformed data detected with error:" + ex.Message);
            }
        }

        public void WakeBroadcast(byte BaseStation)
        {
            // Same wake command as WakeByID, sent to ID 0xFFFFFF.
            PWrite(BaseStation, 0xFFFFFF, 0x32, Data_Type.DT_STRING, "");
        }

        /// <summary>
        /// Data is a run of 4-byte big-endian samples followed by a 2-byte big-endian timestamp.
        /// For example, 10 characters give 2 samples. Each character must map to one byte in
        /// ISO-8859-1 (characters 0 to 255).
        /// </summary>
        public void DecodeSAF(string Data, ref int Timestamp, ref float[] Values)
        {
            // Integer division drops extra characters: 11 characters still give 2 samples, with
            // the timestamp read from characters 8-9. Data shorter than 2 characters makes
            // Substring throw.
            int numberSamples = (Data.Length - 2) / 4;
            Values = new float[numberSamples];

            for (int x = 0; x < numberSamples; x++)
            {
                byte[] sampleBytes = System.Text.Encoding.GetEncoding(28591).GetBytes(Data.Substring(x * 4, 4));
                // Each sample is read as a signed 32-bit integer and stored as a float. Bytes 00
                // 00 01 00 give 256.
                Values[x] = BitConverter.ToInt32(Helpers.ReverseArray(sampleBytes, 0, 4), 0);
            }

            byte[] timestampBytes = System.Text.Encoding.GetEncoding(28591).GetBytes(Data.Substring(numberSamples * 4, 2));
            Timestamp = BitConverter.ToUInt16(Helpers.ReverseArray(timestampBytes, 0, 2), 0);
        }

        public Int16 WriteGroupKey(byte BaseStation, string GroupKey)
        {
            byte[] Data = System.Text.Encoding.ASCII.GetBytes(GroupKey.Trim());

            // The key is always sent as 16 bytes: "abc" becomes 61 62 63 followed by 13 zeros, and
            // longer keys are cut at 16.
            Array.Resize<byte>(ref Data, 16);

            if (!portOpened)
            {
                library.OPENUSB();
                portOpened = true;
            }

            UInt32 length = (UInt32)Data.Length;

            Int16 rval = library.WRITEMODULE(BaseStation, 0x0F, ref Data, length);

            if (rval != 0)
            {
                return rval;
            }

            length = 0;
            Data = new byte[128];
            Data[0] = 0;

            rval = library.WRITEMODULE(BaseStation, 0x18, ref Data, length);

            if (rval != 0)
            {
                return rval;
            }

            System.Threading.Thread.Sleep(500);
            length = 0;
            Data = new byte[128];
            Data[0] = 0;

            rval = library.WRITEMODULE(BaseStation, 0x19, ref Data, length);

            return rval;
        }

        public Int16 ReadGroupKey(byte BaseStation, ref string GroupKey)
        {
            if (!portOpened)
            {
                library.OPENUSB();
                portOpened = true;
            }

            GroupKey = "";

            Byte[] reply = new byte[128];
            UInt32 length = 0;

            Int16 rval = library.READMODULE(BaseStation, 0x0F, ref reply, ref length);
            if (rval == 0)
            {
                // Decodes exactly the byte count the driver reports.
                GroupKey = System.Text.Encoding.ASCII.GetString(reply, 0, (int)length);
            }

            return rval;
        }

        /// <summary>
        /// Declared in order from 0, matching the codes RemoteWrite and RemoteRead cast directly.
        /// </summary>
        public enum Response_Type
        {
            RT_ACK,
            RT_NOBASE,
            RT_NORESPONSE,
            RT_NAK,
            RT_INVALID_DATA
        }

        /// <summary>
        /// Received types are masked to the low nibble, so 0xFF &amp; 0x0F gives 15, which is not
        /// declared. DT_INTERFACE therefore only appears in outgoing frames.
        /// </summary>
        public enum Data_Type
        {
            DT_NONE = 0x00,
            DT_UINT8 = 0x01,
            DT_UINT16 = 0x02,
            DT_INT32 = 0x03,
            DT_FLOAT = 0x04,
            DT_STRING = 0x05,
            DT_BINARY = 0x06,
            DT_INTERFACE = 0xFF
        }

        //callback procedure definition
        private delegate void CallBack([MarshalAs(UnmanagedType.SysInt)] ref IntPtr Data, [MarshalAs(UnmanagedType.I4)] ref int Length);

        /// <summary>
        /// Each handler gets references into one PacketRxRec, so changes it makes touch only that
        /// record.
        /// </summary>
        public delegate void PacketArrived(ref byte BaseStation, ref int DataTag, ref string Value, ref byte Status, ref Int16 RSSI, ref Int16 CV, ref bool BattLow, ref bool Error);
    }
}
