/*
 * xUnit tests of the CWin32 wrappers for events, shared memory and last-error codes. Named objects
 * use the instance's unique name, and the last error is read right after the call it describes,
 * because a later call can replace it.
 */
using System;
using System.Runtime.InteropServices;
using Win32API;
using Xunit;

public class CWin32Tests {
    readonly CWin32 k = new();
    /// <summary>
    /// A new name for each test instance keeps named objects from other tests or runs from
    /// colliding.
    /// </summary>
    readonly string name = Guid.NewGuid().ToString();

    IntPtr Region(uint size) => k.win32CreateFileMapping(CWin32.InvalidHandleValue, IntPtr.Zero, CWin32.PAGE_READWRITE, 0, size, name);

    [Fact]
    public void NamedEventSignalsThroughAnotherHandle() {
        IntPtr created = k.win32CreateEvent(IntPtr.Zero, false, false, name), opened = k.win32OpenEvent(0, false, name);
        Assert.True(k.win32SetEvent(created));
        Assert.Equal(0u, k.win32WaitForSingleObject(opened, -1));
        // The first wait consumed the auto-reset signal, so this 50 ms wait times out with 0x102.
        Assert.Equal(0x102u, k.win32WaitForSingleObject(opened, 50));
        Assert.True(k.win32CloseHandle(created) && k.win32CloseHandle(opened));
    }

    [Fact]
    public void ManualResetEventStaysSignalledUntilReset() {
        IntPtr e = k.win32CreateEvent(IntPtr.Zero, true, true, null);
        // The sum is 0 only if both zero-timeout waits succeed, which shows that the manual-reset
        // event stays signalled.
        Assert.Equal(0u, k.win32WaitForSingleObject(e, 0) + k.win32WaitForSingleObject(e, 0));
        k.win32ResetEvent(e);
        Assert.Equal(0x102u, k.win32WaitForSingleObject(e, 0));
        k.win32CloseHandle(e);
    }

    [Fact]
    public void LastErrorTellsWhatTheCallDid() {
        IntPtr first = k.win32CreateEvent(IntPtr.Zero, false, false, name), second = k.win32CreateEvent(IntPtr.Zero, false, false, name);
        Assert.Equal(183u, k.win32GetLastError());
        k.win32CloseHandle(first);
        k.win32CloseHandle(second);
        // Closing both handles ends the named event, so opening it by name now fails.
        Assert.Equal(IntPtr.Zero, k.win32OpenEvent(0, false, name));
        Assert.Equal(2u, k.win32GetLastError());
        Assert.Equal(0xFFFFFFFFu, k.win32WaitForSingleObject(IntPtr.Zero, 0));
        Assert.Equal(6u, k.win32GetLastError());
    }

    [Fact]
    public void SharedMemoryIsSharedByName() {
        IntPtr a = Region(0x100000), b = Region(0x100000);
        Assert.Equal(183u, k.win32GetLastError());
        // The second view starts 0x10000 bytes into the region, so offset 0x10001 in the first
        // view is offset 1 in the second.
        IntPtr writable = k.win32MapViewOfFile(a, 2, 0, 0, 0), readable = k.win32MapViewOfFile(b, CWin32.FILE_MAP_READ, 0, 0x10000, 0);
        Marshal.WriteByte(writable, 0x10001, 42);
        Assert.Equal(42, Marshal.ReadByte(readable, 1));
        Assert.True(k.win32UnmapViewOfFile(writable) && k.win32UnmapViewOfFile(readable));
        k.win32CloseHandle(a);
        k.win32CloseHandle(b);
    }

    [Fact]
    public void SharedMemoryRefusesBadSizes() {
        Assert.Equal(IntPtr.Zero, Region(0));
        Assert.Equal(87u, k.win32GetLastError());
        IntPtr region = Region(0x10000);
        // A view longer than the 0x10000-byte region is refused.
        Assert.Equal(IntPtr.Zero, k.win32MapViewOfFile(region, 2, 0, 0, 0x10001));
        Assert.NotEqual(0u, k.win32GetLastError());
        k.win32CloseHandle(region);
    }
}
