/*
 * Runs SearchService, which calls the ripgrep executable, over a small fixed tree and compares
 * hits as sorted file:line pairs. It checks literal and regex matching, case matching, whole-word
 * matching, the mapping of rg's byte offsets to string character offsets, and an empty result when
 * rg is missing.
 */
using Ixronex.Services;
using Ixronex.Tests.TestSupport;
using Xunit;

namespace Ixronex.Tests;

/// <summary>Search tab and search-all: SearchService over ripgrep.</summary>
public class PanelSearchTests
{
    /// <summary>
    /// The static initializer builds this tree once, and every test in the class shares it and only
    /// reads it.
    /// </summary>
    private static readonly string Root = MakeTree();

    private static string MakeTree()
    {
        var dir = TempGit.NewDir("ixronex-search-");
        Directory.CreateDirectory(Path.Combine(dir, "docs"));
        // All four lines contain hello in some form: mixed case, lowercase, inside hello_world,
        // and after non-ASCII text.
        File.WriteAllText(Path.Combine(dir, "docs", "notes.txt"), "Hello World\nhello there\nsay hello_world\n한글 hello\n");
        // The first line holds a literal dot and the second an X in its place, which tells literal
        // search apart from regex search.
        File.WriteAllText(Path.Combine(dir, "code.cs"), "var a = foo.bar;\nvar b = fooXbar;\n");
        return dir;
    }

    private static async Task<List<SearchFileResult>> Search(string query, bool matchCase = false, bool regex = false, bool wholeWord = false)
    {
        var results = new List<SearchFileResult>();
        await foreach (var file in new SearchService().SearchAsync(query, new[] { Root }, matchCase, regex, wholeWord))
            results.Add(file);
        return results;
    }

    private static List<string> Lines(List<SearchFileResult> files) =>
        files.SelectMany(f => f.Matches.Select(m => $"{Path.GetFileName(f.FilePath)}:{m.Line}")).Order().ToList();

    [Fact]
    public async Task Literal_search_ignores_case_unless_asked_and_reports_character_offsets()
    {
        // IsAvailable must be true here, so these tests need rg to be installed.
        Assert.True(new SearchService().IsAvailable);

        var any = await Search("hello");
        Assert.Equal(new[] { "notes.txt:1", "notes.txt:2", "notes.txt:3", "notes.txt:4" }, Lines(any));
        // rg reports byte offsets; a line with two-byte-wide Hangul before the hit still maps to characters.
        var hangul = any.Single().Matches.Single(m => m.Line == 4);
        Assert.Equal("hello", hangul.Text[hangul.MatchStart..hangul.MatchEnd]);

        Assert.Equal(new[] { "notes.txt:1" }, Lines(await Search("Hello", matchCase: true)));
        // Without regex the dot is literal.
        Assert.Equal(new[] { "code.cs:1" }, Lines(await Search("foo.bar")));
    }

    [Fact]
    public async Task Regex_and_whole_word_change_what_matches()
    {
        Assert.Equal(new[] { "code.cs:1", "code.cs:2" }, Lines(await Search("foo.bar", regex: true)));
        // Only the first two lines start with hel+o followed by whitespace; line three starts with
        // say and line four with Hangul.
        Assert.Equal(new[] { "notes.txt:1", "notes.txt:2" }, Lines(await Search(@"^hel+o\s", regex: true)));
        // hello_world is one word, so only the other three lines match whole-word.
        Assert.Equal(new[] { "notes.txt:1", "notes.txt:2", "notes.txt:4" }, Lines(await Search("hello", wholeWord: true)));
    }

    [Fact]
    public async Task Missing_rg_makes_the_service_unavailable_and_searches_empty()
    {
        var service = new SearchService(Path.Combine(Root, "no-such-rg"));
        Assert.False(service.IsAvailable);
        // The service must yield nothing at all; any item fails the test.
        await foreach (var _ in service.SearchAsync("hello", new[] { Root }, false, false, false))
            Assert.Fail("a search without rg yields nothing");
    }
}
