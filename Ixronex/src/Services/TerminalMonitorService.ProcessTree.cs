namespace Ixronex.Services;

public partial class TerminalMonitorService : IDisposable
{
    /// <summary>
    /// BFS from the shell PID, following the ParentProcessId graph, and return
    /// the first descendant whose executable (without extension) is in
    /// <c>s_managedProcessNames</c>. Returns 0 if none.
    ///
    /// Exposed as <c>public static</c> so the traversal logic can be exercised
    /// on a given process snapshot.
    /// </summary>
    public static int FindManagedDescendant(
        int shellPid,
        IReadOnlyDictionary<int, int> parentByPid,
        IReadOnlyDictionary<int, string> processNameByPid)
    {
        // An unknown or non-positive shell PID yields 0 without building the child index.
        if (shellPid <= 0 || !parentByPid.ContainsKey(shellPid))
            return 0;

        // Inverts the child-to-parent map once, e.g. {5→1, 6→1} becomes {1→[5,6]}.
        var childrenByParent = parentByPid
            .GroupBy(kv => kv.Value)
            .ToDictionary(g => g.Key, g => g.Select(kv => kv.Key).ToArray());

        var queue = new Queue<int>();
        var visited = new HashSet<int>();
        queue.Enqueue(shellPid);
        visited.Add(shellPid);

        while (queue.Count > 0)
        {
            int parent = queue.Dequeue();
            if (!childrenByParent.TryGetValue(parent, out var children))
                continue;

            foreach (int child in children)
            {
                // Skips any PID already reached, which keeps a cycle in the parent map from being
                // queued again.
                if (!visited.Add(child)) continue;
                if (processNameByPid.TryGetValue(child, out var name) &&
                    s_managedProcessNames.Contains(Path.GetFileNameWithoutExtension(name)))
                {
                    return child;
                }
                // Only non-matching children are queued, so the search never looks below a managed
                // process.
                queue.Enqueue(child);
            }
        }
        return 0;
    }
    /// <summary>
    /// True if <paramref name="pid"/> is a descendant of <paramref name="ancestorPid"/>
    /// in the parent-process tree captured from the scan.
    /// </summary>
    private static bool IsDescendantOf(int pid, int ancestorPid,
        IReadOnlyDictionary<int, int> parentByPid)
    {
        var seen = new HashSet<int>();
        int current = pid;
        // Stops on a missing parent, a PID of 0 or below, or a PID seen before, so a parent-ID
        // cycle cannot loop forever.
        while (current > 0 && seen.Add(current) && parentByPid.TryGetValue(current, out int parent))
        {
            // The start PID itself never counts, so a process is not its own descendant.
            if (parent == ancestorPid) return true;
            current = parent;
        }
        return false;
    }
}
