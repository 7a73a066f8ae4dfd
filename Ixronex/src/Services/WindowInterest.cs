using Ixronex.Models;

namespace Ixronex.Services;

/// <summary>The repos one window lists, and the paths it shows on screen now.</summary>
public sealed record WindowInterest(IReadOnlyList<RepoInterest> Repos, HashSet<string> VisiblePaths);
