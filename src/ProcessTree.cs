namespace Galdanix.ApplicationAudio;

/// <summary>
/// One process of a snapshot; ExeName is the executable's file name, such as game.exe.
/// </summary>
internal sealed record ProcessEntry(uint ProcessId, uint ParentProcessId, string ExeName);

/// <summary>
/// Parent links of one process snapshot.
/// </summary>
internal sealed class ProcessTree
{
    private readonly Dictionary<uint, ProcessEntry> byId;

    public ProcessTree(IEnumerable<ProcessEntry> entries)
    {
        Entries = entries.ToList();
        byId = Entries.ToDictionary(entry => entry.ProcessId);
    }

    public IReadOnlyList<ProcessEntry> Entries { get; }

    public static ProcessTree Capture() => new(NativeMethods.CaptureProcesses());

    public ProcessEntry? Find(uint processId) => byId.GetValueOrDefault(processId);

    /// <summary>
    /// The parent chain upward. It ends at a parent that is not in the tree, and at a loop, which a
    /// reused process ID can make.
    /// </summary>
    public IEnumerable<uint> Ancestors(uint processId)
    {
        var seen = new HashSet<uint> { processId };
        for (var entry = Find(processId); entry != null && seen.Add(entry.ParentProcessId); )
        {
            entry = Find(entry.ParentProcessId);
            if (entry == null) yield break;
            yield return entry.ProcessId;
        }
    }

    /// <summary>
    /// True for the root itself and anywhere in its subtree.
    /// </summary>
    public bool IsDescendantOf(uint processId, uint root) =>
        processId == root || Ancestors(processId).Contains(root);
}
