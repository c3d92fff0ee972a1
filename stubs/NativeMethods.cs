// Stand-in for src/NativeMethods.cs on machines without Windows: the process snapshot is read from
// /proc/<pid>/stat, and a window handle stands for the process with the same ID.
namespace Galdanix.ApplicationAudio;

internal static class NativeMethods
{
    public static List<ProcessEntry> CaptureProcesses()
    {
        var entries = new List<ProcessEntry>();
        foreach (var directory in Directory.EnumerateDirectories("/proc"))
        {
            if (!uint.TryParse(Path.GetFileName(directory), out var processId)) continue;
            string stat;
            try
            {
                stat = File.ReadAllText(Path.Combine(directory, "stat"));
            }
            catch (IOException)
            {
                continue; // ended since the folder was listed
            }
            // "pid (name) state ppid ...": the name may hold spaces and parentheses, so it ends at the last ')'.
            var close = stat.LastIndexOf(')');
            var parent = uint.Parse(stat[(close + 2)..].Split(' ')[1]);
            entries.Add(new ProcessEntry(processId, parent, stat[(stat.IndexOf('(') + 1)..close]));
        }
        return entries;
    }

    public static uint GetWindowProcessId(nint window) =>
        window > 0 && Directory.Exists($"/proc/{window}") ? (uint)window : 0;
}
