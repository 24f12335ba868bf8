/*
 * Wraps Kernel32 event, shared-memory mapping and wait functions so other code can call them
 * through an instance of this class. Each public method forwards its arguments unchanged to the
 * matching P/Invoke declaration and returns the raw Win32 result, without checking it or throwing.
 * Shared memory follows the Win32 order: create the mapping, map a view, then unmap the view
 * before closing the mapping handle.
 */
using System;
using System.Runtime.InteropServices;

namespace Win32API {
    public class CWin32 {
        [DllImport("Kernel32.dll", EntryPoint = "SetEvent", CharSet = CharSet.Auto)]
        private static extern bool SetEvent(IntPtr hEvent);

        [DllImport("Kernel32.dll", EntryPoint = "ResetEvent", CharSet = CharSet.Auto)]
        private static extern bool ResetEvent(IntPtr hEvent);

        [DllImport("Kernel32.dll", EntryPoint = "OpenEvent", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr OpenEvent(UInt32 dwDesiredAccess, bool bInheritHandle, string lpName);

        [DllImport("Kernel32.dll", EntryPoint = "GetLastError", CharSet = CharSet.Auto)]
        private static extern UInt32 GetLastError();

        [DllImport("Kernel32.dll", EntryPoint = "CreateEvent", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);

        [DllImport("Kernel32.dll", EntryPoint = "CloseHandle", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// With no CharSet given, the marshaller defaults to ANSI, so the mapping name is passed as
        /// an ANSI string, unlike the event functions, which use CharSet.Auto.
        /// </summary>
        [DllImport("Kernel32", EntryPoint = "CreateFileMapping", SetLastError = true)]
        private static extern IntPtr CreateFileMapping(IntPtr hFile, IntPtr pAttributes, UInt32 flProtect, UInt32 dwMaximumSizeHigh, UInt32 dwMaximumSizeLow, String pName);

        [DllImport("Kernel32.dll", EntryPoint = "MapViewOfFile", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr MapViewOfFile(IntPtr hFileMappingObject, UInt32 dwDesiredAccess, UInt32 dwFileOffsetHigh, UInt32 dwFileOffsetLow, UInt32 dwNumberOfBytesToMap);

        [DllImport("Kernel32.dll", EntryPoint = "UnmapViewOfFile", CharSet = CharSet.Auto)]
        private static extern bool UnmapViewOfFile(IntPtr lpBaseAddress);

        [DllImport("Kernel32.dll", EntryPoint = "WaitForSingleObject", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern UInt32 WaitForSingleObject(IntPtr hHandle, Int32 dwMilliseconds);

        public bool win32SetEvent(IntPtr hEvent) {
            return SetEvent(hEvent);
        }

        public bool win32ResetEvent(IntPtr hEvent) {
            return ResetEvent(hEvent);
        }

        public IntPtr win32OpenEvent(UInt32 dwDesiredAccess, bool bInheritHandle, string lpName) {
            return OpenEvent(dwDesiredAccess,bInheritHandle,lpName);
        }

        /// <summary>
        /// Returns the error code the marshaller saved after the most recent call declared with
        /// SetLastError = true. SetEvent, ResetEvent and UnmapViewOfFile are declared without it,
        /// so their failures are not reported here.
        /// </summary>
        public UInt32 win32GetLastError() {
            return (UInt32)Marshal.GetLastWin32Error();
        }

        public IntPtr win32CreateEvent(IntPtr lpEventAttributes,bool bManualReset,bool bInitialState,string lpName) {
            return CreateEvent(lpEventAttributes, bManualReset, bInitialState, lpName);
        }

        public bool win32CloseHandle(IntPtr hObject) {
            return CloseHandle(hObject);
        }

        /// <summary>
        /// Passing InvalidHandleValue as hFile creates a mapping backed by the system paging file.
        /// On failure the result is IntPtr.Zero, not InvalidHandleValue.
        /// </summary>
        public IntPtr win32CreateFileMapping(IntPtr hFile, IntPtr lpAttributes, UInt32 flProtect, UInt32 dwMaximumSizeHigh, UInt32 dwMaximumSizeLow, String lpName) {
            return CreateFileMapping(hFile, lpAttributes, flProtect, dwMaximumSizeHigh, dwMaximumSizeLow, lpName);
        }

        /// <summary>
        /// Offsets are split into high and low 32-bit halves. A byte count of 0 maps from the
        /// offset to the end of the mapping.
        /// </summary>
        public IntPtr win32MapViewOfFile(IntPtr hFileMappingObject, UInt32 dwDesiredAccess, UInt32 dwFileOffsetHigh, UInt32 dwFileOffsetLow, UInt32 dwNumberOfBytesToMap) {
            return MapViewOfFile(hFileMappingObject, dwDesiredAccess, dwFileOffsetHigh, dwFileOffsetLow, dwNumberOfBytesToMap);
        }

        public bool win32UnmapViewOfFile(IntPtr lpBaseAddress) {
            return UnmapViewOfFile(lpBaseAddress);
        }

        /// <summary>
        /// A timeout of -1 waits indefinitely. The result is 0 when the object is signalled, 0x102
        /// on timeout and 0xFFFFFFFF on failure.
        /// </summary>
        public UInt32 win32WaitForSingleObject(IntPtr hHandle, Int32 dwMilliseconds) {
            return WaitForSingleObject(hHandle, dwMilliseconds);
        }

        /// <summary>
        /// PAGE_READWRITE is meant for flProtect and FILE_MAP_READ for dwDesiredAccess. They share
        /// the value 4 but belong to different parameters.
        /// </summary>
        public const UInt32 PAGE_READWRITE = 0x04;
        public const UInt32 FILE_MAP_READ = 0x00000004;
        public static readonly IntPtr InvalidHandleValue = new IntPtr(-1);
    }
}
