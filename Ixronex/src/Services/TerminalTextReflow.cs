/*
 * Turns raw terminal CLI output into text that fits a narrow screen. ForMobileDisplay strips
 * escape sequences, normalizes line endings, expands tabs, trims trailing spaces, shortens long
 * separator lines and collapses blank-line runs, then passes the result to ReflowSoftWraps.
 * ReflowSoftWraps takes the widest prose line as the wrap width and appends a line to the one
 * above only when the line above reached nearly that width and neither line looks like a table,
 * list, prompt or other structural line. Widths are counted in display columns per code point, so
 * wide characters count as two and combining marks as zero.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Ixronex.Services;

/// <summary>
/// 터미널 CLI 출력의 강제 줄바꿈을 부드러운 줄바꿈 이음으로 되돌려 모바일 표시에 맞게 정리한다.
/// 목록·표·구조 줄의 경계는 유지한다.
/// </summary>
public static class TerminalTextReflow
{
    /// <summary>
    /// Matches CSI sequences (ESC [ with parameters and a final byte) and OSC sequences (ESC ]
    /// ending in BEL or ESC \), so colors, cursor moves and titles are gone before any width is
    /// measured.
    /// </summary>
    private static readonly Regex AnsiEscape = new(
        "\\x1B(?:\\[[0-?]*[ -/]*[@-~]|\\][^\\x07]*(?:\\x07|\\x1B\\\\))",
        RegexOptions.Compiled);
    /// <summary>
    /// Applied after tab expansion and trimming, so a rule of 12 or more dashes, equals signs, box
    /// lines or bullets becomes a short fixed rule instead of overflowing the screen.
    /// </summary>
    private static readonly Regex LongSeparator = new(@"^[\s\-_=─━·•]{12,}$", RegexOptions.Compiled);
    /// <summary>
    /// A line starting like this is never appended to the line above it: deep indents, bullets,
    /// numbered items, box-drawing characters, code fences, shell or REPL prompts, drive paths and
    /// timestamps.
    /// </summary>
    private static readonly Regex StructuralLine = new(
        @"^(?:\s{4,}|[-*+•]\s+|\d+[.)]\s+|[│┃┌┐└┘├┤┬┴┼╭╮╰╯]|```|>>>?\s|PS\s|[$#>]\s|[A-Za-z]:\\|(?:\[?\d{1,2}:\d{2}(?::\d{2})?\]?))",
        RegexOptions.Compiled);
    /// <summary>
    /// A dash-like rule of three or more characters, or any line with at least two pipes, is left
    /// out of the width estimate and is never joined on either side.
    /// </summary>
    private static readonly Regex TableLikeLine = new(@"^(?:\s*[-=_─━]{3,}\s*|.*\|.*\|.*)$", RegexOptions.Compiled);

    public static string ForMobileDisplay(string raw)
    {
        var stripped = AnsiEscape.Replace(raw, "");
        var lines = stripped.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var normalized = lines.Select(line =>
        {
            // Tabs become four spaces, so a tab-indented line also counts as indented for
            // StructuralLine and ShouldJoin.
            var compact = line.Replace("\t", "    ").TrimEnd();
            return LongSeparator.IsMatch(compact) ? "────────" : compact;
        });

        var collapsed = new List<string>();
        var blanks = 0;
        foreach (var line in normalized)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                // Only the first blank line of a run is kept; three blank lines in a row leave
                // one.
                if (++blanks > 1) continue;
            }
            else
            {
                blanks = 0;
            }
            collapsed.Add(line);
        }

        // Trim drops leading and trailing blank lines before reflowing.
        return ReflowSoftWraps(string.Join("\n", collapsed).Trim());
    }

    public static string ReflowSoftWraps(string text)
    {
        var lines = text.Split('\n');
        // A single line has nothing to join.
        if (lines.Length < 2) return text;

        // Lines of 80, 80 and 35 columns give a wrap width of 80; lines narrower than 20 columns
        // are ignored.
        var proseWidths = lines
            .Where(line => !string.IsNullOrWhiteSpace(line) && !TableLikeLine.IsMatch(line))
            .Select(DisplayWidth)
            .Where(width => width >= 20)
            .ToList();

        var wrapWidth = proseWidths.Count == 0 ? 0 : proseWidths.Max();
        // A widest line under 24 columns gives no sign of hard wrapping, so the text is returned
        // unchanged.
        if (wrapWidth < 24) return text;

        var result = new List<string>();
        var current = lines[0];
        // previousSource holds the unjoined source line, so the width test measures the raw line
        // and not the growing merged line.
        var previousSource = lines[0];
        foreach (var next in lines.Skip(1))
        {
            if (ShouldJoin(previousSource, next, wrapWidth))
            {
                var left = current.TrimEnd();
                var right = next.TrimStart();
                // Two wide characters are joined without a space only when the previous line
                // filled the width, because a wrap inside wide-character text adds no space.
                var currentEndsWide = DisplayWidth(previousSource.TrimEnd()) >= wrapWidth;
                var noSpace = NoSpaceAcrossBoundary(left, right) ||
                    (currentEndsWide && IsWide(lastRune(previousSource.TrimEnd())) && IsWide(firstRune(right)));
                current = left + (noSpace ? "" : " ") + right;
            }
            else
            {
                result.Add(current);
                current = next;
            }

            previousSource = next;
        }

        result.Add(current);
        return string.Join("\n", result);
    }

    /// <summary>
    /// The left line must reach at least width - 2 columns (78 of 80) and be indented by fewer than
    /// four spaces.
    /// </summary>
    private static bool ShouldJoin(string left, string right, int width) =>
        !string.IsNullOrWhiteSpace(left) && !string.IsNullOrWhiteSpace(right) &&
        DisplayWidth(left.TrimEnd()) >= width - 2 &&
        !TableLikeLine.IsMatch(left) && !TableLikeLine.IsMatch(right) &&
        !StructuralLine.IsMatch(right) &&
        left.TakeWhile(char.IsWhiteSpace).Count() < 4;

    private static bool NoSpaceAcrossBoundary(string left, string right)
    {
        // When either side is empty, no space is added.
        if (left.Length == 0 || right.Length == 0) return true;
        var previous = left[^1];
        var next = right[0];

        // 경로·식별자 구분자 뒤의 경계는 줄바꿈이 만든 것이므로 공백 없이 잇는다.
        var compositeBoundary = previous is '-' or '/' or '\\' or '_' ||
            (previous == '.' && next is >= 'a' and <= 'z' or >= '0' and <= '9');

        // "src/" + "app" gives "src/app" and "file." + "txt" gives "file.txt", but "end." + "Next"
        // keeps a space. No space goes before closing punctuation or after an opening bracket.
        return compositeBoundary || ",.!?:;)]}%".Contains(next) || "([{".Contains(previous);
    }

    /// <summary>
    /// BMP 범위만 판단하는 char 인덱스 대신 코드 포인트 단위로 폭을 계산한다.
    /// 한글/CJK/이모지 2칸, 그 외 1칸, 결합 문자 0칸.
    /// </summary>
    private static Rune firstRune(string value) => value.EnumerateRunes().First();
    /// <summary>
    /// Both rune helpers are called only on non-blank strings, which ShouldJoin guarantees, so
    /// First and Last always find a rune.
    /// </summary>
    private static Rune lastRune(string value) => value.EnumerateRunes().Last();
    private static bool IsWide(Rune rune) => RuneWidth(rune.Value) == 2;

    /// <summary>
    /// Sums the column width of each code point; one wide character plus one ASCII letter gives 3.
    /// </summary>
    private static int DisplayWidth(string value) => value.EnumerateRunes().Sum(rune => RuneWidth(rune.Value));

    private static int RuneWidth(int codePoint)
    {
        // Combining marks take no column of their own.
        var category = Rune.GetUnicodeCategory(new Rune(codePoint));
        if (category is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark)
            return 0;

        // Code points in these ranges count as two columns, all others as one.
        return codePoint is >= 4352 and <= 4447 or
            >= 11904 and <= 42191 or
            >= 44032 and <= 55203 or
            >= 63744 and <= 64255 or
            >= 65040 and <= 65135 or
            >= 65281 and <= 65376 or
            >= 65504 and <= 65510 or
            >= 127744 and <= 129791 ? 2 : 1;
    }
}
