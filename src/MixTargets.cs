/*
 * Chooses which processes to capture and maps each one to its executable name, working from a
 * process tree and the active audio sessions. A mode either captures sessions from the named
 * executables plus an optional window process, or captures every session except the named ones. A
 * final pass drops any candidate whose ancestor is also a candidate.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galdanix.ApplicationAudio
{
    /// <summary>
    /// Resolves which process IDs should be loopback-captured for a given mix config.
    /// </summary>
    internal static class MixTargets
    {
        /// <summary>
        /// Final target set: matching session/window processes, minus helper/self subtrees,
        /// minus targets nested under another target.
        /// </summary>
        public static IReadOnlyDictionary<uint, string> Resolve(
            MixConfig config,
            ProcessTree tree,
            IReadOnlyList<AudioSessionInfo> sessions,
            uint selfProcessId,
            uint helperProcessId)
        {
            // The helper is matched only by its exact ID. A selfProcessId of 0 turns off the check
            // for this process's descendants.
            bool excluded(uint processId) =>
                processId == helperProcessId ||
                (selfProcessId != 0 && tree.IsDescendantOf(processId, selfProcessId));

            var candidates = new HashSet<uint>();

            if (config.Mode == MixMode.AllExcept)
            {
                // Each excluded entry also marks all its ancestors, so no ancestor of an excluded
                // process becomes a target. Sessions whose process is absent from the tree are
                // skipped.
                var excludedProcessIds = new HashSet<uint>();
                foreach (var entry in tree.Entries)
                {
                    if (config.Names.Contains(entry.ExeName) || excluded(entry.ProcessId))
                    {
                        excludedProcessIds.Add(entry.ProcessId);
                        excludedProcessIds.UnionWith(tree.Ancestors(entry.ProcessId));
                    }
                }

                foreach (var session in sessions)
                {
                    if (!excludedProcessIds.Contains(session.ProcessId) && tree.Find(session.ProcessId) != null)
                    {
                        candidates.Add(session.ProcessId);
                    }
                }
            }
            else
            {
                // Sessions match by the exe name found in the tree, and helper and self processes
                // are filtered out.
                foreach (var session in sessions)
                {
                    if (config.Names.Contains(ExeName(session.ProcessId)) && !excluded(session.ProcessId))
                    {
                        candidates.Add(session.ProcessId);
                    }
                }

                // The window process is added even when it has no audio session.
                if (config.WindowProcessId is { } window && !excluded(window))
                {
                    candidates.Add(window);
                }
            }

            var result = new Dictionary<uint, string>();
            foreach (var processId in candidates)
            {
                // For example, with candidates 100 and 200, where 200 is a child of 100, only 100
                // is kept.
                var nested = tree.Ancestors(processId).Any(candidates.Contains);
                if (!nested)
                {
                    result[processId] = ExeName(processId);
                }
            }

            return result;

            // Returns an empty string when the process is not in the tree.
            string ExeName(uint processId) => tree.Find(processId)?.ExeName ?? string.Empty;
        }
    }
}
