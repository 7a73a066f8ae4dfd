using System.Collections.Generic;

namespace Ixronex.Models;

/// <summary>
/// Wraps a list of scripts for per-repo script files (.ixronex/scripts.json).
/// </summary>
public class IxronexFileScriptCollection
{
    /// <summary>
    /// Wrapper object so the JSON file holds an object with a Scripts array instead of a bare
    /// array.
    /// </summary>
    public List<IxronexFileScript> Scripts { get; set; } = new();
}
