/*
 * Walks through one session with a base station. The packet handler is attached first. Then the
 * port is opened, and the base station's ID, channel and group key are set and read back. Next a
 * module is paired, and one of its settings is written and read remotely. Finally a packet sent on
 * the paired data tag is read back from the per-tag cache, and Terminate closes the connection.
 */
using System;

namespace T24DataProvider.Example
{
    /// <summary>
    /// Uses the library as a caller does: opens the base station on USB, sets it up, pairs a
    /// module and sends and receives one data packet.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            DataProvider provider = new DataProvider();

            provider.PacketArrivedEventHandler += (ref byte BaseStation, ref int DataTag, ref string Value, ref byte Status, ref Int16 RSSI, ref Int16 CV, ref bool BattLow, ref bool Error) =>
                Console.WriteLine("Packet arrived: base station " + BaseStation + ", tag " + DataTag + ", value " + Value + ", status " + Status + ", RSSI " + RSSI + ", CV " + CV + ", low battery " + BattLow + ", error " + Error);

            // Port 0 with baud rate 0 opens USB rather than a serial port, and 0 is returned on
            // success.
            Console.WriteLine("Initialise on USB: " + provider.Initialise(0, 0));
            Console.WriteLine("Driver version: " + provider.DLLVersion);
            // X6 prints the 24-bit ID as six zero-padded hex digits.
            Console.WriteLine("Base station ID: " + provider.BaseStationID(1).ToString("X6"));

            provider.WriteBaseStationChannel(1, 7);
            Console.WriteLine("Channel: " + provider.ReadBaseStationChannel(1));

            string key = "";
            provider.WriteGroupKey(1, "example key");
            provider.ReadGroupKey(1, ref key);
            // ReadGroupKey gives the key padded with NUL characters to 16, so those are trimmed
            // before printing.
            Console.WriteLine("Group key: " + key.TrimEnd('\0'));

            int id = 0;
            int dataTag = 0;
            provider.Pair(1, 0, 10, ref id, ref dataTag);
            Console.WriteLine("Paired module " + id.ToString("X6") + " with data tag " + dataTag);

            string setting = "";
            Console.WriteLine("Remote write: " + provider.RemoteWrite(1, id, 0x20, "sensor 1"));
            Console.WriteLine("Remote read: " + provider.RemoteRead(1, id, 0x20, ref setting) + " " + setting);

            provider.WritePacketNumeric(1, dataTag, 0, 100.25, DataProvider.Data_Type.DT_FLOAT);

            byte status = 0;
            Int16 rssi = 0;
            Int16 cv = 0;
            bool battLow = false;
            bool error = false;
            // Returns the text last cached for dataTag, along with that packet's status, RSSI and
            // CV. An empty string means nothing recent enough has been heard on the tag.
            string value = provider.ReadPacketEx(dataTag, 5, ref status, ref rssi, ref cv, ref battLow, ref error);
            Console.WriteLine("ReadPacketEx: value " + value + ", status " + status + ", RSSI " + rssi + ", CV " + cv);

            provider.Terminate();
        }
    }
}
