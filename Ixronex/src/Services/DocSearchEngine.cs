using Ixronex.ViewModels;

namespace Ixronex.Services;

/// <summary>One document that matched a doc search, with its relevance score (higher is better).</summary>
public sealed record DocSearchResult(MdFileItem Doc, int Score);

/// <summary>
/// Ranks the scanned markdown documents for the docs panel search. Every word of the query must
/// appear in the file name, its path under the repo, or its project/repo name; file-name hits
/// weigh most. Equal scores keep the most recently written document first.
/// </summary>
public static class DocSearchEngine
{
    public static IReadOnlyList<DocSearchResult> Search(IEnumerable<MdFileItem> items, string query)
    {
        var words = (query ?? "").Split(' ', '\t').Where(w => w.Length > 0).ToArray();
        if (words.Length == 0) return Array.Empty<DocSearchResult>();
        var whole = string.Join(' ', words);

        var results = new List<DocSearchResult>();
        foreach (var doc in items)
        {
            var name = Path.GetFileNameWithoutExtension(doc.DisplayName);
            var path = RelativePath(doc);
            var owner = doc.ProjectName + " " + doc.RepoName;

            var score = 0;
            var allFound = true;
            foreach (var word in words)
            {
                var wordScore =
                    name.Equals(word, StringComparison.OrdinalIgnoreCase) ? 100
                    : name.StartsWith(word, StringComparison.OrdinalIgnoreCase) ? 60
                    : name.Contains(word, StringComparison.OrdinalIgnoreCase) ? 40
                    : path.Contains(word, StringComparison.OrdinalIgnoreCase) ? 15
                    : owner.Contains(word, StringComparison.OrdinalIgnoreCase) ? 10
                    : 0;
                if (wordScore == 0) { allFound = false; break; }
                score += wordScore;
            }
            if (!allFound) continue;

            // A multi-word query found as one phrase in the name outranks scattered words.
            if (words.Length > 1 && name.Contains(whole, StringComparison.OrdinalIgnoreCase)) score += 50;
            results.Add(new DocSearchResult(doc, score));
        }

        return results
            .OrderByDescending(r => r.Score)
            .ThenByDescending(r => r.Doc.LastWritten)
            .ToList();
    }

    /// <summary>The path under the document's repo (the full path when it has none).</summary>
    private static string RelativePath(MdFileItem doc) =>
        string.IsNullOrEmpty(doc.RepoBasePath)
            ? doc.FilePath
            : Path.GetRelativePath(doc.RepoBasePath, doc.FilePath);
}
