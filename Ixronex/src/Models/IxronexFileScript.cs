using System.Security.Cryptography;
using System.Text;

namespace Ixronex.Models;

/// <summary>One entry of a repo's .ixronex/scripts.json (shared with the team, so values are plain strings).</summary>
public class IxronexFileScript
{
    private string? _id;

    /// <summary>
    /// Hand-written entries carry no id; they get one derived from name and command, so the same
    /// entry keeps its id across reloads and is written back with it.
    /// </summary>
    public string Id
    {
        get => _id ??= Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(Name + "\n" + Cmd)))[..12].ToLowerInvariant();
        set => _id = value;
    }
    public string Name { get; set; } = "";
    public string Cmd { get; set; } = "";
    /// <summary>Working folder relative to the repo root; null or "." is the root.</summary>
    public string? Cwd { get; set; }
    /// <summary>"ps", "cmd" or "bash"; null lets the command decide.</summary>
    public string? Shell { get; set; }
    /// <summary>"background", or null for a terminal tab.</summary>
    public string? ExecMode { get; set; }
    /// <summary>"keep", "close", or null for automatic.</summary>
    public string? OnExit { get; set; }
    public string Description { get; set; } = "";
    public string? Memo { get; set; }
}
