/*
 * Win32 file, event, memory, disk and mapped-drive calls are declared here with the flag values
 * they take, plus small helpers around them. OverlappedSlot pairs one page-aligned data buffer
 * with a hand-built OVERLAPPED block and a manual-reset event, so one asynchronous read or write
 * can be issued against a fixed file offset. Before each call the slot is armed with an offset,
 * then Ptr and Buffer go to ReadFile or WriteFile and completion is awaited through the event or
 * GetOverlappedResult. Error turns the last Win32 error code into an exception that names the
 * operation and path.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
namespace MilaNex.Core {
    internal static class Native {
        /// <summary>
        /// Access rights and flags use the bit values of the Win32 headers, so they can be ORed
        /// together and passed unchanged to CreateFile.
        /// </summary>
        internal const uint GENERIC_READ = 0x80000000, GENERIC_WRITE = 0x40000000, FILE_READ_ATTRIBUTES = 0x80;
        internal const uint DELETE = 0x00010000;
        internal const uint FILE_SHARE_READ = 1, FILE_SHARE_WRITE = 2, FILE_SHARE_DELETE = 4;
        internal const uint CREATE_NEW = 1, CREATE_ALWAYS = 2, OPEN_EXISTING = 3;
        internal const uint FILE_BEGIN = 0;
        internal const uint FILE_ATTRIBUTE_HIDDEN = 0x2, FILE_ATTRIBUTE_NORMAL = 0x80;
        internal const uint FILE_FLAG_NO_BUFFERING = 0x20000000, FILE_FLAG_OVERLAPPED = 0x40000000;
        internal const uint FILE_FLAG_SEQUENTIAL_SCAN = 0x08000000, FILE_FLAG_RANDOM_ACCESS = 0x10000000;
        internal const uint FILE_FLAG_DELETE_ON_CLOSE = 0x04000000, FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
        /// <summary>
        /// ERROR_IO_PENDING is what an overlapped ReadFile or WriteFile leaves as last error when
        /// it returns false but the transfer is still running; ERROR_HANDLE_EOF marks a read past
        /// the end of the file.
        /// </summary>
        internal const int ERROR_IO_PENDING = 997, ERROR_HANDLE_EOF = 38;
        const uint MEM_COMMIT = 0x1000, MEM_RESERVE = 0x2000, MEM_RELEASE = 0x8000, PAGE_READWRITE = 0x04;
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern SafeFileHandle CreateFile(string name, uint access, uint share,
            IntPtr security, uint disposition, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool ReadFile(SafeFileHandle h, IntPtr buffer, int toRead,
            out int read, IntPtr overlapped);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool WriteFile(SafeFileHandle h, IntPtr buffer, int toWrite,
            out int written, IntPtr overlapped);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetOverlappedResult(SafeFileHandle h, IntPtr overlapped,
            out int transferred, bool wait);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool SetFilePointerEx(SafeFileHandle h, long distance, out long newPos,
            uint method);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool SetEndOfFile(SafeFileHandle h);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern IntPtr CreateEvent(IntPtr security, bool manualReset, bool initialState,
            string name);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool ResetEvent(IntPtr h);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr VirtualAlloc(IntPtr address, UIntPtr size, uint type, uint protect);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool VirtualFree(IntPtr address, UIntPtr size, uint type);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool GetDiskFreeSpaceEx(string dir, out ulong freeToCaller,
            out ulong total, out ulong totalFree);
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);
        [DllImport("user32.dll")]
        internal static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
        /// <summary>Page-aligned buffer, as FILE_FLAG_NO_BUFFERING requires.</summary>
        internal static IntPtr AllocAligned(int size) {
            // VirtualAlloc hands out whole pages starting on a page boundary, which meets the
            // sector alignment that unbuffered I/O demands.
            IntPtr p = VirtualAlloc(IntPtr.Zero, (UIntPtr)(uint)size,
                MEM_COMMIT | MEM_RESERVE, PAGE_READWRITE);
            if (p == IntPtr.Zero) throw new OutOfMemoryException("VirtualAlloc " + size);
            return p;
        }
        internal static void FreeAligned(IntPtr p) {
            // MEM_RELEASE requires a size of zero and the base address VirtualAlloc returned; a
            // zero pointer is skipped, so freeing a buffer that was never allocated does nothing.
            if (p != IntPtr.Zero) VirtualFree(p, UIntPtr.Zero, MEM_RELEASE);
        }
        /// <summary>UNC target of a mapped drive, or null.</summary>
        internal static string MappedDriveTarget(string drive) {
            // len tells WNetGetConnection the 512-character capacity; any non-zero result, such as
            // for a drive that is not a network drive or a target too long for the buffer, gives
            // null.
            var sb = new StringBuilder(512);
            int len = sb.Capacity;
            return WNetGetConnection(drive, sb, ref len) == 0 ? sb.ToString() : null;
        }
        internal static Exception Error(string what, string path) {
            // GetLastWin32Error holds only the code of the most recent P/Invoke declared with
            // SetLastError, so Error must be called straight after the failing call, before
            // another such call overwrites it.
            int err = Marshal.GetLastWin32Error();
            // The inner Win32Exception is built only to obtain the system's message text for the
            // code, appended after the operation name and path.
            return new System.ComponentModel.Win32Exception(err,
                what + " " + path + ": " + new System.ComponentModel.Win32Exception(err).Message);
        }
    }
    /// <summary>A native OVERLAPPED block at a stable address: Offset low 32 bits,
    /// high 32 bits, then hEvent.</summary>
    internal sealed class OverlappedSlot : IDisposable {
        /// <summary>
        /// Ptr is the OVERLAPPED block, Event the manual-reset event stored in it, and Buffer the
        /// page-aligned data area of BufferSize bytes; all three live until Dispose.
        /// </summary>
        public readonly IntPtr Ptr, Event, Buffer;
        public readonly int BufferSize;
        /// <summary>
        /// Pending is neither set nor read by this class; it and Offset are state for the code that
        /// drives the slot.
        /// </summary>
        public bool Pending;
        public long Offset;
        /// <summary>
        /// OVERLAPPED is two pointer-sized status fields, the 32-bit low and high offset words,
        /// then the event handle: 32 bytes in a 64-bit process, 20 in a 32-bit one.
        /// </summary>
        static readonly int Size = IntPtr.Size * 2 + 8 + IntPtr.Size;
        public OverlappedSlot(int bufferSize) {
            BufferSize = bufferSize;
            Buffer = Native.AllocAligned(bufferSize);
            Ptr = Marshal.AllocHGlobal(Size);
            // Manual reset and initially unsignaled, so after a completion the event stays
            // signaled until Arm resets it.
            Event = Native.CreateEvent(IntPtr.Zero, true, false, null);
        }
        /// <summary>
        /// Needed before every ReadFile or WriteFile with this slot, since the system writes status
        /// into the block and signals the event on each completion.
        /// </summary>
        public void Arm(long offset) {
            Offset = offset;
            // Clearing the whole block zeroes the two status fields, which a new request expects.
            for (int i = 0; i < Size; i++) Marshal.WriteByte(Ptr, i, 0);
            // The 64-bit offset is split into words: 0x100000010 gives low 0x10 and high 1.
            Marshal.WriteInt32(Ptr, IntPtr.Size * 2, (int)(offset & 0xFFFFFFFFL));
            Marshal.WriteInt32(Ptr, IntPtr.Size * 2 + 4, (int)(offset >> 32));
            Marshal.WriteIntPtr(Ptr, IntPtr.Size * 2 + 8, Event);
            // Resetting here keeps a later wait from returning early on the previous operation's
            // signal.
            Native.ResetEvent(Event);
        }
        /// <summary>
        /// Buffer, block and event are freed together, so any I/O still using them must have
        /// completed first.
        /// </summary>
        public void Dispose() {
            Native.FreeAligned(Buffer);
            Marshal.FreeHGlobal(Ptr);
            Native.CloseHandle(Event);
        }
    }
}
