/*
 * Two runs of the program pass text through a named 0x10000-byte shared region, and a named
 * auto-reset event tells the waiting run when the text is there.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Win32API;

// A first run waits for the words of a second.
var k = new CWin32();
IntPtr region = k.win32CreateFileMapping(CWin32.InvalidHandleValue, IntPtr.Zero, CWin32.PAGE_READWRITE, 0, 0x10000, "example.message");
// 183 means the name already existed, so only the run that made the region waits.
bool first = k.win32GetLastError() != 183;
IntPtr ready = k.win32CreateEvent(IntPtr.Zero, false, false, "example.ready");
IntPtr view = k.win32MapViewOfFile(region, first ? CWin32.FILE_MAP_READ : 2, 0, 0, 0);
if (first) {
    Console.WriteLine("Waiting: run me again with a message.");
    // The -1 timeout waits until the second run sets the event.
    k.win32WaitForSingleObject(ready, -1);
    Console.WriteLine(Marshal.PtrToStringUTF8(view));
} else {
    byte[] message = Encoding.UTF8.GetBytes(string.Join(" ", args));
    // No terminator is copied, so the reader relies on the new region being zero after the text.
    Marshal.Copy(message, 0, view, message.Length);
    k.win32SetEvent(ready);
}
k.win32UnmapViewOfFile(view);
k.win32CloseHandle(ready);
k.win32CloseHandle(region);
