/*
 * Declares the native entry points used for device work. Two kernel32 calls create and map a named
 * shared-memory section. The HID library's calls open a device by VID and PID, fill
 * caller-supplied byte buffers, query link and charging state, pause, set up report ids and flash
 * a firmware file by path. P/Invoke binds each entry point when it is first called, so a missing
 * library surfaces only then.
 */
namespace Ixtelin_Common
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The P/Invoke wrapper of the vendor's HID flashing library and of kernel32's file mapping.
    /// </summary>
    public static class ActionsCommandsLib
    {
        private const string HidLibrary = "ActHID.dll";

        [Flags]
        public enum FileMapProtection : uint
        {
            /// <summary>
            /// Matches the Win32 PAGE_READWRITE protection value.
            /// </summary>
            PageReadWrite = 0x04
        }

        [Flags]
        public enum FileMapAccess : uint
        {
            FileMapAllAccess = 0x001f
        }

        /// <summary>
        /// The section size is split into high and low 32-bit halves, and lpName is marshaled as an
        /// ANSI string; SetLastError lets callers read the failure code through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern IntPtr CreateFileMapping(int hFile, IntPtr lpFileMappingAttributes, FileMapProtection flProtect, uint dwMaximumSizeHigh, uint dwMaximumSizeLow, string lpName);

        /// <summary>
        /// Returns the base address of the mapped view; the offset is split into two 32-bit halves
        /// like the size above.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr MapViewOfFile(IntPtr hFileMappingObject, FileMapAccess dwDesiredAccess, uint dwFileOffsetHigh, uint dwFileOffsetLow, uint dwNumberOfBytesToMap);

        [DllImport(HidLibrary)]
        public static extern IntPtr OpenDevice(ushort vid, ushort pid, int index);

        /// <summary>
        /// [Out] copies the native-filled bytes back into the managed array after the call; length
        /// should not exceed the array's size.
        /// </summary>
        [DllImport(HidLibrary)]
        public static extern bool GetDongleVersionEx(IntPtr handle, [Out] byte[] buffer, int length);

        [DllImport(HidLibrary)]
        public static extern bool GetVersionEx(IntPtr handle, [Out] byte[] buffer, int length);

        [DllImport(HidLibrary)]
        public static extern bool GetDSPFWVersionEx(IntPtr handle, [Out] byte[] buffer, int length);

        /// <summary>
        /// A bool parameter marshals by default as a 4-byte Win32 BOOL, and ref lets the library
        /// write the result back.
        /// </summary>
        [DllImport(HidLibrary)]
        public static extern bool GetWirelessConnectionStatus(IntPtr handle, ref bool connected);

        [DllImport(HidLibrary)]
        public static extern bool GetDeviceChargingStatus(IntPtr handle, ref byte status);

        [DllImport(HidLibrary)]
        public static extern void Delay(float milliseconds);

        [DllImport(HidLibrary)]
        public static extern void ActHID_IniDev(ushort vid, ushort pid, [Out] byte[] reportIds, [Out] byte[] reportNums);

        /// <summary>
        /// The path is passed as an ANSI string, and the integer result is handed to the caller as
        /// is.
        /// </summary>
        [DllImport(HidLibrary, CharSet = CharSet.Ansi)]
        public static extern int ActHID_DownFW(string path, int index);
    }
}
