/*
 * Checks that DocSearchEngine keeps only documents matching every query word and ranks them by
 * where the words hit, newest first on ties, and that MarkdownRenderer returns a whole HTML page.
 */
using Ixronex.Services;
using Ixronex.ViewModels;
using Xunit;

namespace Ixronex.Tests;

/// <summary>Docs panel search and the markdown tab.</summary>
public class PanelDocsTests
{
    /// <summary>
    /// All docs share one repo folder under the temp path; minutesAgo moves LastWritten back.
    /// </summary>
    private static MdFileItem Doc(string relativePath, string project = "", int minutesAgo = 0)
    {
        var repo = Path.Combine(Path.GetTempPath(), "repo");
        return new MdFileItem
        {
            FilePath = Path.Combine(repo, relativePath),
            DisplayName = Path.GetFileName(relativePath),
            RepoBasePath = repo,
            ProjectName = project,
            LastWritten = DateTime.Now.AddMinutes(-minutesAgo),
        };
    }

    [Fact]
    public void Doc_search_needs_every_word_and_ranks_name_hits_above_path_and_project_hits()
    {
        var phrase = Doc("api guide.md");
        var nameAndFolder = Doc(Path.Combine("guide", "api.md"));
        var scattered = Doc("guide-api.md");
        var byProject = Doc("readme.md", project: "api guide");
        var oneWordOnly = Doc("api.md");

        // Extra spaces and mixed case in the query must not matter.
        var ranked = DocSearchEngine.Search(new[] { oneWordOnly, byProject, scattered, nameAndFolder, phrase }, " api  GUIDE ")
            .Select(r => r.Doc).ToList();

        // oneWordOnly lacks "guide" and drops out; the order is the whole phrase in the name, then
        // words split between name and folder, then scattered in the name, then the project alone.
        Assert.Equal(new[] { phrase, nameAndFolder, scattered, byProject }, ranked);
        // A blank query finds nothing.
        Assert.Empty(DocSearchEngine.Search(new[] { phrase }, "   "));
    }

    [Fact]
    public void Equal_scores_list_the_most_recently_written_first()
    {
        var older = Doc("plan-a.md", minutesAgo: 30);
        var newer = Doc("plan-b.md", minutesAgo: 5);

        var ranked = DocSearchEngine.Search(new[] { older, newer }, "plan").Select(r => r.Doc);

        Assert.Equal(new[] { newer, older }, ranked);
    }

    [Fact]
    public void Markdown_renders_headings_code_and_links_into_a_full_page()
    {
        var html = MarkdownRenderer.ToHtml("# Title\n\n```cs\nif (a < b) {}\n```\n\n[site](https://example.com) and https://auto.example.org\n");

        Assert.StartsWith("<!DOCTYPE html>", html);
        Assert.Contains("<meta charset=\"utf-8\"/>", html);
        Assert.Matches("<h1[^>]*>Title</h1>", html);
        // The "<" inside code is escaped, and the fence's language becomes a class.
        Assert.Contains("<pre><code class=\"language-cs\">if (a &lt; b) {}", html);
        Assert.Contains("<a href=\"https://example.com\">site</a>", html);
        Assert.Contains("<a href=\"https://auto.example.org\">", html);
        // Even null input gives a complete page.
        Assert.EndsWith("</html>", MarkdownRenderer.ToHtml(null));
    }
}
