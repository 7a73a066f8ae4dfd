using System;
using System.Collections.Generic;

namespace Ixronex.Models;

public class GitIxronexAgentToken
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string TokenPrefix { get; set; } = "";
    /// <summary>
    /// Which list is filled depends on ScopeType, so check it before reading RepoScope or
    /// Capabilities.
    /// </summary>
    public string ScopeType { get; set; } = ""; // "all" | "selected"
    public List<long> RepoScope { get; set; } = new(); // present for scopeType == "selected"
    public List<string> Capabilities { get; set; } = new(); // present for scopeType == "all"
    public int MaxRequestsPerHour { get; set; }
    public long TotalRequests { get; set; }
    public DateTime ExpiresAt { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Null while the token is still active; a set value marks it as revoked.
    /// </summary>
    public DateTime? RevokedAt { get; set; }
    public DateTime? LastUsed { get; set; }

    // Only returned on creation — never stored again by the server.
    public string? RawToken { get; set; }
}
