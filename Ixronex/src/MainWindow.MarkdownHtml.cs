/*
 * Turns markdown text into a complete dark-themed HTML page for a preview view, and also holds
 * static drawing resources shared by the window. Empty input gets a placeholder page instead.
 * Otherwise the text is parsed once and each top-level block is rendered on its own, inside a div
 * that records the block's 0-based source line range. The page embeds the raw markdown and a copy
 * handler that reads those ranges, so copying a selection puts whole original markdown lines on
 * the clipboard rather than the rendered text.
 */
using System;
using System.IO;
using System.Net;
using System.Windows.Media;
using Markdig;
using Markdig.Renderers;
using Markdig.Syntax;
using Ixronex.Helpers;

namespace Ixronex;

public partial class MainWindow : HandyControl.Controls.Window
{
    /// <summary>
    /// Built once and shared by every call; the same pipeline must parse and render, or extension
    /// blocks such as tables would not be recognised on both sides.
    /// </summary>
    private static readonly MarkdownPipeline _mdPipeline =
        new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();

    // COLORREF for #1e1e1e
    private static readonly Lazy<nint> s_eraseBrush =
        new(() => Win32Api.CreateSolidBrush(0x1E1E1Eu));

    /// <summary>
    /// Fixed order of section names, kept as one static array.
    /// </summary>
    private static readonly string[] s_sectionOrder = { "Repo", "Links", "Scripts", "Docs", "Explorer" };

    /// <summary>
    /// Static brushes with fixed RGB values, created once per type rather than per use.
    /// </summary>
    private static readonly SolidColorBrush AuthConnectedBrush = FrozenBrush(Color.FromRgb(78, 201, 176));
    private static readonly SolidColorBrush AuthSignedOutBrush = FrozenBrush(Color.FromRgb(128, 128, 128));
    private static readonly SolidColorBrush AuthRejectedBrush  = FrozenBrush(Color.FromRgb(255, 165, 0));
    private static readonly SolidColorBrush AuthSubtleBrush    = FrozenBrush(Color.FromRgb(154, 154, 154));

    internal static string BuildMarkdownHtml(string? markdown, string filePath)
    {
        // Null, empty and whitespace-only text all take this branch, so the code below can treat
        // markdown as non-null.
        if (string.IsNullOrWhiteSpace(markdown))
        {
            // The file name is HTML-encoded before going into the title, so characters such as <
            // or & display literally.
            var emptyFileName = WebUtility.HtmlEncode(Path.GetFileName(filePath));
            // Braces are doubled because this is an interpolated string; only {emptyFileName} is
            // substituted.
            return $@"<!DOCTYPE html>
<html>
<head>
  <meta charset=""utf-8""/>
  <title>{emptyFileName}</title>
  <style>
    * {{ box-sizing: border-box; margin: 0; padding: 0; }}
    body {{
      background: #1e1e1e;
      color: #d4d4d4;
      font-family: 'Segoe UI', -apple-system, sans-serif;
      font-size: 14px;
      display: flex;
      align-items: center;
      justify-content: center;
      height: 100vh;
    }}
    .empty {{
      display: flex;
      flex-direction: column;
      align-items: center;
      gap: 10px;
      color: #555;
      user-select: none;
    }}
    .empty-icon {{ font-size: 40px; line-height: 1; }}
    .empty-title {{ font-size: 14px; color: #666; }}
    .empty-sub {{ font-size: 12px; color: #444; }}
  </style>
</head>
<body>
  <div class=""empty"">
    <div class=""empty-icon"">📄</div>
    <div class=""empty-title"">아직 작성된 내용이 없습니다</div>
    <div class=""empty-sub"">우클릭 → 편집으로 작성을 시작하세요</div>
  </div>
</body>
</html>";
        }

        // The whole text is parsed once; the blocks below are rendered from this tree, not
        // re-parsed.
        var doc = Markdig.Markdown.Parse(markdown, _mdPipeline);

        // Build char-offset → 0-based line index table for mapping Markdig spans back to source lines
        var mdLines = markdown.Split('\n');
        // lineStarts[i] holds the character offset where line i begins, with one extra entry for
        // the end of the text.
        var lineStarts = new int[mdLines.Length + 1];
        // Each line adds its length plus one for the '\n' removed by Split; a '\r' stays in
        // Length, so CRLF text still yields correct offsets. For "ab\ncd\n" the lines are "ab",
        // "cd", "" and the table is 0, 3, 6, 7.
        for (int i = 0; i < mdLines.Length; i++) lineStarts[i + 1] = lineStarts[i] + mdLines[i].Length + 1;
        // Returns the first line whose next start lies past charPos; with the table above, offset
        // 4 gives 1.
        int CharToLine(int charPos)
        {
            // Linear scan — acceptable for normal document sizes
            for (int k = 0; k < mdLines.Length; k++)
                if (lineStarts[k + 1] > charPos) return k;
            // Offsets past every entry map to the last line.
            return mdLines.Length - 1;
        }

        var blocksBuilder = new System.Text.StringBuilder();
        // Only top-level blocks are visited, so a whole list or quote becomes one div with one
        // line range.
        foreach (var block in (ContainerBlock)doc)
        {
            // block.Line is where the block begins; the end line comes from the block's last
            // character offset, so a block spanning several lines gets an inclusive range.
            int start = block.Line;                         // 0-based start line
            int end   = CharToLine(block.Span.End);         // 0-based end line (inclusive)

            // Render each block independently so Markdig's own line/span data
            // is the source of truth for mapping — no regex needed.
            var sw = new StringWriter();
            // A fresh renderer per block gives each div only that block's HTML.
            var r = new HtmlRenderer(sw);
            // Setup registers the pipeline's extension renderers on this renderer; without it,
            // extension blocks would not render as they do with the pipeline.
            _mdPipeline.Setup(r);
            r.Render(block);
            string blockHtml = sw.ToString();

            // The copy script reads these attributes as integers and uses them to slice the raw
            // markdown lines.
            blocksBuilder.Append($"<div data-src-start=\"{start}\" data-src-end=\"{end}\">");
            blocksBuilder.Append(blockHtml);
            blocksBuilder.Append("</div>\n");
        }
        var bodyHtml = blocksBuilder.ToString();

        // Encoded for the same reason as the empty-page title.
        var fileName = WebUtility.HtmlEncode(Path.GetFileName(filePath));
        // Serializing gives a quoted JavaScript string literal; the default encoder escapes
        // characters such as < and >, so text like </script> in the markdown cannot end the script
        // element early.
        var rawMdJson = System.Text.Json.JsonSerializer.Serialize(markdown);

        // In the script, _rawMd.split('\n') cuts the text exactly as the C# Split did, so the
        // data-src indices line up. On copy, every block that overlaps the first selection range
        // widens the smallest-start and largest-end span; the clipboard then gets those whole
        // source lines and a toast shows for 1.5 seconds. When no block overlaps, the browser's
        // normal copy goes ahead.
        return $@"<!DOCTYPE html>
<html>
<head>
  <meta charset=""utf-8""/>
  <title>{fileName}</title>
  <style>
    * {{ box-sizing: border-box; margin: 0; padding: 0; }}
    body {{
      background: #1e1e1e;
      color: #d4d4d4;
      font-family: 'Segoe UI', -apple-system, sans-serif;
      font-size: 14px;
      line-height: 1.75;
      padding: 32px 40px;
      max-width: 860px;
    }}
    h1, h2, h3, h4, h5, h6 {{
      color: #e8e8e8;
      margin: 1.4em 0 0.5em;
      line-height: 1.3;
      font-weight: 600;
    }}
    h1 {{ font-size: 1.9em; border-bottom: 1px solid #3c3c3c; padding-bottom: 0.3em; }}
    h2 {{ font-size: 1.5em; border-bottom: 1px solid #3c3c3c; padding-bottom: 0.2em; }}
    h3 {{ font-size: 1.2em; }}
    h4 {{ font-size: 1.05em; }}
    p  {{ margin: 0.6em 0; }}
    [data-src-start]:first-child h1,
    [data-src-start]:first-child h2 {{ margin-top: 0; }}
    a {{ color: #4fc1ff; text-decoration: none; }}
    a:hover {{ text-decoration: underline; }}
    strong {{ color: #e8e8e8; }}
    em {{ color: #c8c8c8; }}
    code {{
      background: #2d2d30;
      padding: 2px 5px;
      border-radius: 3px;
      font-family: 'Cascadia Code', 'Consolas', monospace;
      font-size: 0.875em;
      color: #ce9178;
    }}
    pre {{
      background: #252526;
      border: 1px solid #3c3c3c;
      border-radius: 6px;
      padding: 16px;
      overflow-x: auto;
      margin: 0.8em 0;
    }}
    pre code {{
      background: none;
      padding: 0;
      font-size: 0.875em;
      line-height: 1.6;
      color: #d4d4d4;
    }}
    blockquote {{
      border-left: 3px solid #3c3c3c;
      padding: 4px 16px;
      color: #9a9a9a;
      margin: 0.8em 0;
    }}
    ul, ol {{ padding-left: 1.8em; margin: 0.4em 0; }}
    li {{ margin: 0.2em 0; }}
    li > p {{ margin: 0.2em 0; }}
    table {{ border-collapse: collapse; width: 100%; margin: 0.8em 0; }}
    th {{ background: #2d2d30; font-weight: 600; color: #e8e8e8; }}
    th, td {{ border: 1px solid #3c3c3c; padding: 7px 12px; text-align: left; }}
    tr:nth-child(even) td {{ background: #252526; }}
    hr {{ border: none; border-top: 1px solid #3c3c3c; margin: 1.5em 0; }}
    img {{ max-width: 100%; border-radius: 4px; }}
    [data-src-start] {{ margin-bottom: 0.1em; }}

    /* Code block scrollbar — dark theme, thin */
    pre {{
      scrollbar-color: #555 transparent;
      scrollbar-width: thin;
    }}
    pre::-webkit-scrollbar {{ height: 5px; }}
    pre::-webkit-scrollbar-track {{ background: transparent; }}
    pre::-webkit-scrollbar-thumb {{
      background: #555;
      border-radius: 3px;
    }}
    pre::-webkit-scrollbar-thumb:hover {{ background: #777; }}

    /* Selection hint toast */
    #copy-toast {{
      position: fixed; bottom: 16px; right: 16px;
      background: #007acc; color: white;
      padding: 6px 14px; border-radius: 4px;
      font-size: 12px; opacity: 0;
      transition: opacity 0.2s;
      pointer-events: none;
    }}
    #copy-toast.show {{ opacity: 1; }}
  </style>
</head>
<body>
  {bodyHtml}
  <div id=""copy-toast"">원본 마크다운 복사됨</div>
  <script>
    const _rawMd    = {rawMdJson};
    const _mdLines  = _rawMd.split('\n');
    const _toast    = document.getElementById('copy-toast');
    let   _toastTmr = null;

    function showToast() {{
      _toast.classList.add('show');
      clearTimeout(_toastTmr);
      _toastTmr = setTimeout(() => _toast.classList.remove('show'), 1500);
    }}

    document.addEventListener('copy', function(e) {{
      const sel = window.getSelection();
      if (!sel || sel.isCollapsed) return;

      const range  = sel.getRangeAt(0);
      const blocks = document.querySelectorAll('[data-src-start]');
      let minStart = Infinity, maxEnd = -1;

      blocks.forEach(function(block) {{
        // Intersection check: selection end > block start AND selection start < block end
        const br = document.createRange();
        br.selectNode(block);
        const endBeforeBlockStart  = range.compareBoundaryPoints(Range.END_TO_START,   br) >= 0;
        const startAfterBlockEnd   = range.compareBoundaryPoints(Range.START_TO_END,   br) <= 0;
        if (!endBeforeBlockStart && !startAfterBlockEnd) {{
          const s  = parseInt(block.dataset.srcStart, 10);
          const en = parseInt(block.dataset.srcEnd,   10);
          if (s  < minStart) minStart = s;
          if (en > maxEnd)   maxEnd   = en;
        }}
      }});

      if (minStart === Infinity) return;

      e.preventDefault();
      e.clipboardData.setData('text/plain', _mdLines.slice(minStart, maxEnd + 1).join('\n'));
      showToast();
    }});
  </script>
</body>
</html>";
    }
}
