/*
 * Loads one copy of the driver library by path and calls its exports through typed delegates. The
 * constructor keeps the handle in module, and every wrapper uses it. Each wrapper resolves its
 * export by name on every call instead of caching the delegate, then forwards its arguments
 * unchanged. Read calls pass the caller's array marked [In, Out] with a ref length, so the reply
 * lands in that same array. Write calls pass the array with a length the caller sets.
 */
using System;
using System.Runtime.InteropServices;

namespace T24DataProvider
{
    /// <summary>
    /// The exports of a loaded copy of T24drv.dll. Each member looks up the export of the same
    /// name and calls it. Data arrays are passed pinned, so the driver writes its reply into the
    /// caller's own array.
    /// </summary>
    internal class ModuleImports
    {
        /// <summary>
        /// Handle of the loaded driver copy; every Export lookup goes through it.
        /// </summary>
        private IntPtr module;

        private delegate Int16 OpenUsbCall();
        private delegate Int16 OpenPortCall(int Port, int Baudrate);
        private delegate void ClosePortCall();
        private delegate float DllvCall();
        private delegate Int16 ReadModuleCall(byte BaseStation, byte Register, [In, Out] byte[] Data, ref UInt32 Length);
        private delegate Int16 WriteModuleCall(byte BaseStation, byte Register, byte[] Data, UInt32 Length);
        /// <summary>
        /// WriteRemoteCall and ReadRemoteCall take their last two ref values in different orders:
        /// Flags then BusyRetryAttempt, versus RetryAttempts then Flags. Each delegate has to keep
        /// the order of its own export.
        /// </summary>
        private delegate int WriteRemoteCall(byte BaseStation, UInt32 ID, byte Command, byte[] Data, UInt32 Length, ref UInt32 ForceNoEncrypt, ref UInt32 Flags, ref UInt32 BusyRetryAttempt);
        private delegate int ReadRemoteCall(byte BaseStation, UInt32 ID, byte Command, [In, Out] byte[] Data, ref UInt32 Length, ref UInt32 ForceNoEncrypt, ref UInt32 RetryAttempts, ref UInt32 Flags);
        private delegate void InitCall(ref IntPtr CallbackAddress);
        private delegate short DoBindCall(byte BaseStation, byte UseRemoteSettings, byte Config, byte Duration, ref UInt32 ID, ref UInt32 DataTag);
        private delegate int WritePacketCall(byte BaseStation, byte[] Data, int Length);

        public ModuleImports(string DllPath)
        {
            module = NativeLibrary.LoadLibrary(DllPath);

            // A zero handle means the copy did not load. Throwing here keeps later Export calls
            // from using an empty handle.
            if (module == IntPtr.Zero)
            {
                throw new DllNotFoundException("The driver copy " + DllPath + " could not be loaded");
            }
        }

        /// <summary>
        /// Looks up Name in the loaded copy and wraps the address in a delegate of type T. Nothing
        /// here checks that T matches the export's real signature.
        /// </summary>
        private T Export<T>(string Name)
        {
            return Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetProcAddress(module, Name));
        }

        public Int16 OPENUSB()
        {
            return Export<OpenUsbCall>("OPENUSB")();
        }

        public Int16 OPENPORT(int Port, int Baudrate)
        {
            return Export<OpenPortCall>("OPENPORT")(Port, Baudrate);
        }

        public void CLOSEPORT()
        {
            Export<ClosePortCall>("CLOSEPORT")();
        }

        public float DLLV()
        {
            return Export<DllvCall>("DLLV")();
        }

        /// <summary>
        /// Data is passed on as is and never reallocated, so the driver can fill only the array the
        /// caller allocated. Length is passed by ref and can be changed by the driver.
        /// </summary>
        public Int16 READMODULE(byte BaseStation, byte Register, ref byte[] Data, ref UInt32 Length)
        {
            return Export<ReadModuleCall>("READMODULE")(BaseStation, Register, Data, ref Length);
        }

        public Int16 WRITEMODULE(byte BaseStation, byte Register, ref byte[] Data, UInt32 Length)
        {
            return Export<WriteModuleCall>("WRITEMODULE")(BaseStation, Register, Data, Length);
        }

        public int WRITEREMOTE(byte BaseStation, UInt32 ID, byte Command, ref byte[] Data, UInt32 Length, ref UInt32 ForceNoEncrypt, ref UInt32 Flags, ref UInt32 BusyRetryAttempt)
        {
            return Export<WriteRemoteCall>("WRITEREMOTE")(BaseStation, ID, Command, Data, Length, ref ForceNoEncrypt, ref Flags, ref BusyRetryAttempt);
        }

        public int READREMOTE(byte BaseStation, UInt32 ID, byte Command, ref byte[] Data, ref UInt32 Length, ref UInt32 ForceNoEncrypt, ref UInt32 RetryAttempts, ref UInt32 Flags)
        {
            return Export<ReadRemoteCall>("READREMOTE")(BaseStation, ID, Command, Data, ref Length, ref ForceNoEncrypt, ref RetryAttempts, ref Flags);
        }

        public void INIT(ref IntPtr CallbackAddress)
        {
            Export<InitCall>("INIT")(ref CallbackAddress);
        }

        public short DOBIND(byte BaseStation, byte UseRemoteSettings, byte Config, byte Duration, ref UInt32 ID, ref UInt32 DataTag)
        {
            return Export<DoBindCall>("DOBIND")(BaseStation, UseRemoteSettings, Config, Duration, ref ID, ref DataTag);
        }

        /// <summary>
        /// Length is an int here, but a UInt32 in the module and remote calls, following each
        /// delegate's declared type.
        /// </summary>
        public int WRITEPACKET(byte BaseStation, ref byte[] Data, int Length)
        {
            return Export<WritePacketCall>("WRITEPACKET")(BaseStation, Data, Length);
        }
    }
}
