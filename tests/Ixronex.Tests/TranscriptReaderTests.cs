/*
 * Builds a temporary home directory holding a transcript folder named after a repo path, and
 * checks what the transcript reader returns as the last assistant text. HOME is pointed at that
 * directory only inside the try and restored in finally, because environment variables are
 * process-wide.
 */
using Ixronex.Services;
using Ixronex.Tests.TestSupport;
using Xunit;

namespace Ixronex.Tests;

public class TranscriptReaderTests
{
    [Fact]
    public void Last_assistant_text_comes_from_the_newest_transcript_of_the_repo()
    {
        var home = TempGit.NewDir("ixronex-home-");
        var repo = Path.Combine(home, "src", "demo");
        // The folder name is the repo path with every ':', '\' and '/' turned into '-', under
        // .claude/projects in the home directory.
        var folder = Path.Combine(home, ".claude", "projects", repo.Replace(":", "-").Replace("\\", "-").Replace("/", "-"));
        Directory.CreateDirectory(folder);
        // The file holds a user line, an assistant line whose content has a thinking block before
        // its text block, and a line that is not JSON. Only the text block may come back, and the
        // bad line must not stop the read.
        File.WriteAllLines(Path.Combine(folder, "s1.jsonl"),
        [
            """{"type":"user","message":{"content":"build it"}}""",
            """{"type":"assistant","message":{"content":[{"type":"thinking","thinking":"x"},{"type":"text","text":"Built and tested."}]}}""",
            "not json",
        ]);
        var oldHome = Environment.GetEnvironmentVariable("HOME");
        try
        {
            Environment.SetEnvironmentVariable("HOME", home);

            Assert.Equal("Built and tested.", ClaudeTranscriptReader.ReadLastAssistantText(repo));
            // With maxChars 5 the text is cut to "Built" and an ellipsis character is added.
            Assert.Equal("Built…", ClaudeTranscriptReader.ReadLastAssistantText(repo, maxChars: 5));
            // A repo with no transcript folder yields an empty string, not null.
            Assert.Equal("", ClaudeTranscriptReader.ReadLastAssistantText(Path.Combine(home, "other")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", oldHome);
        }
    }
}
