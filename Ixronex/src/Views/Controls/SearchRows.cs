using System.Windows.Media;

namespace Ixronex.Views.Controls;

/// <summary>Search results list: the heading row of one file.</summary>
public sealed class SearchFileHeaderRow
{
    public string FilePath { get; init; } = "";
    public string RelativeDisplayPath { get; init; } = "";
    public int MatchCount { get; init; }
}

/// <summary>Search results list: one matching line, cut into plain and highlighted pieces.</summary>
public sealed class SearchMatchRow
{
    public string FilePath { get; init; } = "";
    public int Line { get; init; }
    public List<TextSegment> TextSegments { get; init; } = new();
}

public sealed class TextSegment
{
    public string Text { get; init; } = "";
    public Brush Foreground { get; init; } = Brushes.Transparent;
    public Brush? Background { get; init; }
}
