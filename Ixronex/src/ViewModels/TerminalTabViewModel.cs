using System.Windows;
using System.Windows.Media;
using Ixronex.Services;

namespace Ixronex.ViewModels;

/// <summary>
/// One terminal row of the terminals sidebar, built from a scan row. SessionKey (the base title)
/// is the key of its note and of its session history.
/// </summary>
public class TerminalTabViewModel : BaseViewModel
{
    private string _noteText;

    public TerminalTabViewModel(DesktopTerminalInfo terminal, string? noteText = null)
    {
        Terminal = terminal;
        _noteText = noteText ?? "";
    }

    /// <summary>The scan row this row shows.</summary>
    public DesktopTerminalInfo Terminal { get; }

    /// <summary>Base title: the key for the note and for the session history lookup.</summary>
    public string SessionKey => Terminal.BaseTitle;

    /// <summary>Tab kind: terminal / script / claude / codex / agent ("" for tabs without a marker).</summary>
    public string Kind => Terminal.Kind;

    /// <summary>Script tabs show their script name; others their base title.</summary>
    public string DisplayTitle => Kind == "script" && !string.IsNullOrEmpty(Terminal.ScriptName)
        ? Terminal.ScriptName : Terminal.BaseTitle;

    /// <summary>State with how long it has lasted, e.g. "Working · 12m".</summary>
    public string StateDisplay => TerminalMonitorService.FormatStateDisplay(Terminal.ClaudeState, Terminal.StateAt);

    /// <summary>The user's note for this terminal; "" when there is none.</summary>
    public string NoteText
    {
        get => _noteText;
        set
        {
            if (SetProperty(ref _noteText, value ?? "")) OnPropertyChanged(nameof(HasNote));
        }
    }

    public bool HasNote => !string.IsNullOrWhiteSpace(_noteText);

    /// <summary>Kind icon: Codex or Claude; null for other kinds.</summary>
    public Geometry? AgentIcon => IsCodexKindValue(Kind) ? CodexIconGeometry
        : IsClaudeKindValue(Kind) ? ClaudeIconGeometry
        : null;

    public bool HasAgentIcon => AgentIcon != null;

    /// <summary>Kind name for the tooltip.</summary>
    public string AgentName => IsCodexKindValue(Kind) ? "Codex"
        : IsClaudeKindValue(Kind) ? "Claude"
        : Kind == "script" ? "Script"
        : "Terminal";

    /// <summary>Codex tabs (kind "codex").</summary>
    public static bool IsCodexKindValue(string? kind) =>
        string.Equals(kind, "codex", StringComparison.OrdinalIgnoreCase);

    /// <summary>Claude tabs, including Claude remote-control tabs ("rc", "claude-rc").</summary>
    public static bool IsClaudeKindValue(string? kind) =>
        kind is not null && (kind.Equals("claude", StringComparison.OrdinalIgnoreCase)
            || kind.Equals("rc", StringComparison.OrdinalIgnoreCase)
            || kind.Equals("claude-rc", StringComparison.OrdinalIgnoreCase));

    /// <summary>Claude's starburst, 24×24, frozen.</summary>
    public static Geometry ClaudeIconGeometry => Icons.Claude;

    /// <summary>Codex's knot of three loops, 24×24, frozen.</summary>
    public static Geometry CodexIconGeometry => Icons.Codex;

    /// <summary>
    /// Built on first use only, so the kind checks above never load WPF.
    /// </summary>
    private static class Icons
    {
        public static readonly Geometry Claude = CreateStarburst();
        public static readonly Geometry Codex = CreateKnot();

        /// <summary>Twelve rays around the centre: points alternate between outer and inner radius.</summary>
        private static Geometry CreateStarburst()
        {
            const int rays = 12;
            const double outer = 11, inner = 3.2, centre = 12;
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                for (int i = 0; i < rays * 2; i++)
                {
                    var angle = Math.PI * i / rays - Math.PI / 2;
                    var radius = i % 2 == 0 ? outer : inner;
                    var point = new Point(centre + radius * Math.Cos(angle), centre + radius * Math.Sin(angle));
                    if (i == 0) context.BeginFigure(point, isFilled: true, isClosed: true);
                    else context.LineTo(point, isStroked: true, isSmoothJoin: true);
                }
            }
            geometry.Freeze();
            return geometry;
        }

        /// <summary>Three ellipses turned 0°, 60° and 120° about the centre.</summary>
        private static Geometry CreateKnot()
        {
            var group = new GeometryGroup { FillRule = FillRule.Nonzero };
            for (int i = 0; i < 3; i++)
            {
                group.Children.Add(new EllipseGeometry(new Point(12, 12), 10.5, 4.2)
                {
                    Transform = new RotateTransform(60 * i, 12, 12),
                });
            }
            group.Freeze();
            return group;
        }
    }
}
