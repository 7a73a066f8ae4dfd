using static Ixronex.Tests.TestSupport.TempGit;

namespace Ixronex.Tests.TestSupport;

/// <summary>Remotes, other clones and the sync script's shell for the git tests.</summary>
public static class GitRepos
{
    /// <summary>Commits a file in a fresh clone of <paramref name="remote"/> and pushes it to its main.</summary>
    public static void PushFromOtherClone(string remote, string file, string content)
    {
        var other = NewDir("ixronex-other-");
        Git(other, "clone", "-b", "main", remote, ".");
        Commit(other, file, content);
        Git(other, "push", "origin", "main");
    }

    /// <summary>Adds a new bare repo as remote <paramref name="name"/> and pushes main to it.</summary>
    public static string AddRemote(string repo, string name)
    {
        var bare = NewDir("ixronex-bare-");
        Git(bare, "init", "--bare", "-b", "main");
        Git(repo, "remote", "add", name, bare);
        Git(repo, "push", name, "main");
        return bare;
    }

    /// <summary>
    /// RepoGitSyncRunner starts "powershell.exe" and the sync script calls "chcp.com", as on Windows.
    /// Elsewhere a folder first on PATH holds a powershell.exe that runs pwsh and a chcp.com that does nothing.
    /// </summary>
    public static void EnsureWindowsShellOnPath() => _ = s_shell.Value;

    private static readonly Lazy<bool> s_shell = new(() =>
    {
        if (OperatingSystem.IsWindows()) return true;
        var dir = NewDir("ixronex-shell-");
        foreach (var (name, body) in new[] { ("powershell.exe", "exec pwsh \"$@\""), ("chcp.com", "exit 0") })
        {
            var path = Path.Combine(dir, name);
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        return true;
    });
}
