/*
 * Holds a named arrange layout: a mode, an optional column count and explicit cell mappings.
 */
using System.Collections.Generic;

namespace Ixronex.Models;

public class ArrangePreset
{
    /// <summary>
    /// Each new instance gets a fresh GUID string unless one is assigned.
    /// </summary>
    public string Id { get; set; } = System.Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public ArrangeMode Mode { get; set; }
    public int? Columns { get; set; }
    public List<ExplicitCellMapping> CellMappings { get; set; } = new();
    public bool IsBuiltIn { get; set; }

    public override string ToString() => Name;
}
