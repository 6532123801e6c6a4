using System;
using System.IO;

namespace T24DataProvider
{
    /// <summary>
    /// Small byte and file helpers shared by DataProvider.
    /// </summary>
    internal static class Helpers
    {
        /// <summary>
        /// Deletes every file in Folder whose name starts with Prefix. A file that cannot be
        /// deleted, such as a driver copy still loaded by another process, is passed over.
        /// </summary>
        public static void DeleteAllTemporary(string Folder, string Prefix)
        {
            foreach (string file in Directory.GetFiles(Folder, Prefix + "*"))
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception)
                { }
            }
        }

        /// <summary>
        /// IDs are 24-bit, read big-endian from the three bytes at Offset.
        /// </summary>
        public static int ByteArray2ID(byte[] ByteArray, int Offset)
        {
            return (ByteArray[Offset] << 16) | (ByteArray[Offset + 1] << 8) | ByteArray[Offset + 2];
        }

        /// <summary>
        /// Returns a new array with the Length bytes from Start in reverse order, which turns a
        /// big-endian value round for BitConverter.
        /// </summary>
        public static byte[] ReverseArray(byte[] ByteArray, int Start, int Length)
        {
            byte[] retVal = new byte[Length];
            Array.Copy(ByteArray, Start, retVal, 0, Length);
            Array.Reverse(retVal);

            return retVal;
        }

        public static void DebugConsole(string Message)
        {
            System.Diagnostics.Debug.WriteLine(Message);
        }
    }
}
