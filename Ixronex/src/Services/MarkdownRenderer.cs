/*
 * Converts markdown to HTML with one Markdig pipeline that is built once and shared, then wraps
 * the result in a standalone page. The page carries its own inline dark stylesheet, so it needs no
 * external files to display styled.
 */
using Markdig;

namespace Ixronex.Services;

/// <summary>
/// Turns markdown into a complete dark-themed HTML page for the WebView2 markdown tabs.
/// </summary>
public static class MarkdownRenderer
{
    /// <summary>Tables, task lists, auto links, footnotes and the other Markdig extras are on.</summary>
    private static readonly MarkdownPipeline Pipeline =
        new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();

    /// <summary>
    /// The raw string literal drops the indentation up to its closing quotes. The "pre code" rule
    /// clears the inline-code background and padding so fenced blocks are not boxed twice.
    /// </summary>
    private const string Style = """
        * { box-sizing: border-box; }
        body { background: #1e1e1e; color: #d4d4d4; font-family: 'Segoe UI', -apple-system, sans-serif;
               font-size: 14px; line-height: 1.75; padding: 32px 40px; max-width: 860px; margin: 0; }
        h1, h2, h3, h4, h5, h6 { color: #e8e8e8; margin: 1.4em 0 0.5em; line-height: 1.3; font-weight: 600; }
        h1 { font-size: 1.9em; border-bottom: 1px solid #3c3c3c; padding-bottom: 0.3em; }
        h2 { font-size: 1.5em; border-bottom: 1px solid #3c3c3c; padding-bottom: 0.2em; }
        a { color: #4fc1ff; text-decoration: none; }
        a:hover { text-decoration: underline; }
        code { background: #2d2d30; padding: 2px 5px; border-radius: 3px; color: #ce9178;
               font-family: 'Cascadia Code', 'Consolas', monospace; font-size: 0.875em; }
        pre { background: #252526; border: 1px solid #3c3c3c; border-radius: 6px; padding: 16px; overflow-x: auto; }
        pre code { background: none; padding: 0; color: #d4d4d4; }
        blockquote { border-left: 3px solid #3c3c3c; padding: 4px 16px; color: #9a9a9a; margin: 0.8em 0; }
        table { border-collapse: collapse; width: 100%; margin: 0.8em 0; }
        th { background: #2d2d30; color: #e8e8e8; }
        th, td { border: 1px solid #3c3c3c; padding: 7px 12px; text-align: left; }
        hr { border: none; border-top: 1px solid #3c3c3c; margin: 1.5em 0; }
        img { max-width: 100%; }
        """;

    /// <summary>Renders the markdown (null counts as empty) into a full HTML document.</summary>
    public static string ToHtml(string? markdown)
    {
        // A null input becomes "", so the result is still a complete page, just with an empty
        // body.
        var body = Markdown.ToHtml(markdown ?? "", Pipeline);
        // Markdig's output goes into the body unchanged. The utf-8 meta tag makes non-ASCII text
        // in the markdown display correctly.
        return "<!DOCTYPE html>\n<html>\n<head>\n<meta charset=\"utf-8\"/>\n<style>\n" + Style +
               "\n</style>\n</head>\n<body>\n" + body + "</body>\n</html>";
    }
}
