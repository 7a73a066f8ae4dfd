using System.Diagnostics;

namespace Ixronex.Tests.TestSupport;

/// <summary>Temp folders and git repos for tests (git is on the machine).</summary>
public static class TempGit
{
    public static string NewDir(string prefix = "ixronex-test-") =>
        Directory.CreateTempSubdirectory(prefix).FullName;

    /// <summary>Runs git in <paramref name="dir"/>; throws with its output when it fails.</summary>
    public static string Git(string dir, params string[] args)
    {
        var psi = new ProcessStartInfo("git") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["GIT_AUTHOR_NAME"] = psi.Environment["GIT_COMMITTER_NAME"] = "Test";
        psi.Environment["GIT_AUTHOR_EMAIL"] = psi.Environment["GIT_COMMITTER_EMAIL"] = "test@example.invalid";
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"git {string.Join(' ', args)} failed: {output}");
        return output;
    }

    /// <summary>A repo on branch main with one commit; with <paramref name="remote"/> it is cloned from a new bare repo.</summary>
    public static string NewRepo(out string? remote, bool withRemote = false)
    {
        remote = null;
        string repo;
        if (withRemote)
        {
            remote = NewDir("ixronex-bare-");
            Git(remote, "init", "--bare", "-b", "main");
            repo = NewDir("ixronex-repo-");
            Git(repo, "clone", remote, ".");
            Git(repo, "checkout", "-b", "main");
        }
        else
        {
            repo = NewDir("ixronex-repo-");
            Git(repo, "init", "-b", "main");
        }
        Git(repo, "config", "user.name", "Test");
        Git(repo, "config", "user.email", "test@example.invalid");
        Commit(repo, "README.md", "first");
        if (withRemote) Git(repo, "push", "-u", "origin", "main");
        return repo;
    }

    /// <summary>Writes a file and commits it.</summary>
    public static void Commit(string repo, string file, string content)
    {
        File.WriteAllText(Path.Combine(repo, file), content);
        Git(repo, "add", "-A");
        Git(repo, "commit", "-m", "change " + file);
    }
}
