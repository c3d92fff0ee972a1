/*
 * Reads the process list from a Toolhelp32 snapshot into ProcessEntry records and finds the
 * process that owns a window through user32. CaptureProcesses closes the snapshot handle in a
 * finally block, so the handle is released even when reading fails.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Galdanix.ApplicationAudio;

/// <summary>
/// Windows' process snapshot (Toolhelp32) and window owner lookup.
/// </summary>
internal static unsafe partial class NativeMethods
{
    /// <summary>
    /// TH32CS_SNAPPROCESS: the snapshot lists processes only, and its process ID argument of 0 is
    /// ignored for this kind.
    /// </summary>
    private const uint SnapProcess = 0x2;
    /// <summary>
    /// INVALID_HANDLE_VALUE, which CreateToolhelp32Snapshot returns when it fails.
    /// </summary>
    private static readonly nint InvalidHandle = -1;

    public static List<ProcessEntry> CaptureProcesses()
    {
        var snapshot = CreateToolhelp32Snapshot(SnapProcess, 0);
        if (snapshot == InvalidHandle) throw new Win32Exception(Marshal.GetLastPInvokeError());
        try
        {
            var entries = new List<ProcessEntry>();
            // Process32FirstW fails unless Size is set to the struct's size beforehand.
            var entry = new ProcessEntry32 { Size = (uint)sizeof(ProcessEntry32) };
            // The loop ends as soon as either call returns false; the end of the list and an error
            // are treated alike.
            for (var more = Process32FirstW(snapshot, &entry); more; more = Process32NextW(snapshot, &entry))
            {
                // Reads the fixed 260-char buffer up to its first NUL.
                entries.Add(new ProcessEntry(entry.ProcessId, entry.ParentProcessId, new string(entry.ExeFile)));
            }
            return entries;
        }
        finally
        {
            CloseHandle(snapshot);
        }
    }

    /// <summary>
    /// The process that owns the window; 0 when the handle names no window.
    /// </summary>
    public static uint GetWindowProcessId(nint window) =>
        GetWindowThreadProcessId(window, out var processId) == 0 ? 0 : processId;

    /// <summary>
    /// SetLastError lets GetLastPInvokeError report the snapshot's failure code.
    /// </summary>
    [LibraryImport("kernel32.dll", SetLastError = true)]
    private static partial nint CreateToolhelp32Snapshot(uint flags, uint processId);

    // The entry is passed as a pointer: a struct with a char buffer is not marshalled as it is.
    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool Process32FirstW(nint snapshot, ProcessEntry32* entry);

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool Process32NextW(nint snapshot, ProcessEntry32* entry);

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CloseHandle(nint handle);

    [LibraryImport("user32.dll")]
    private static partial uint GetWindowThreadProcessId(nint window, out uint processId);

    /// <summary>
    /// Mirrors PROCESSENTRY32W. DefaultHeapId is pointer-sized, so nuint keeps the later fields at
    /// the right offsets on both 32- and 64-bit.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessEntry32
    {
        public uint Size;
        public uint Usage;
        public uint ProcessId;
        public nuint DefaultHeapId;
        public uint ModuleId;
        public uint Threads;
        public uint ParentProcessId;
        public int PriorityClassBase;
        public uint Flags;
        public fixed char ExeFile[260];
    }
}
