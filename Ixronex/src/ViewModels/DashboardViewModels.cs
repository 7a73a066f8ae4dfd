/*
 * Two immutable view models turn raw data into display-ready strings and brushes for a dashboard.
 * One describes a tab on another device: its title, a state glyph and colour, a trimmed note
 * preview, and elapsed time in Korean units. The other describes a project's tracked time, its
 * rounded percentage of the total, and a coloured dot. Each computes its values once, in the
 * constructor.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using Ixronex.Models;
using Ixronex.Services;
using Ixronex.ViewModels;

namespace Ixronex.ViewModels;

public class CrossDeviceContinueItemViewModel
{
    public string DeviceName { get; }
    public string Project { get; }
    public string TabTitle { get; }
    public string State { get; }
    public string NotePreview { get; }
    public bool HasNote { get; }
    public string ElapsedDisplay { get; }

    public string StateGlyph => State switch
    {
        "working" => "⚙",
        "asking" => "⏸",
        _ => "·"
    };

    /// <summary>
    /// Each read builds a new brush. Only "working" and "asking" get their own colour; any other
    /// state falls back to grey.
    /// </summary>
    public Brush StateBrush => State switch
    {
        "working" => new SolidColorBrush(Color.FromRgb(0xFF, 0xA5, 0x00)),
        "asking" => new SolidColorBrush(Color.FromRgb(0xCE, 0x91, 0x78)),
        _ => new SolidColorBrush(Color.FromRgb(0x54, 0x5D, 0x68))
    };

    public CrossDeviceContinueItemViewModel(string deviceName, DeviceTabDto tab)
    {
        DeviceName = deviceName;
        Project = tab.Project;
        TabTitle = TerminalMonitorService.GetBaseTitle(tab.Title);
        State = tab.State;
        var note = tab.Note?.Trim() ?? "";
        HasNote = !string.IsNullOrEmpty(note);
        // Notes over 80 characters are cut to 77 plus "...", so the preview stays at 80
        // characters. A 100-character note becomes 80.
        NotePreview = note.Length > 80 ? note.Substring(0, 77) + "..." : note;

        if (tab.StartedAt is { } startedAt)
        {
            var elapsed = DateTime.UtcNow - startedAt;
            // A start time in the future or more than 7 days ago shows no elapsed text.
            if (elapsed.TotalSeconds < 0 || elapsed.TotalDays > 7)
                ElapsedDisplay = "";
            else
            {
                // Working tabs show running time, for example 90 s gives "1분". Other states show
                // time since the start: under a minute "방금", else minutes, else hours, so 3 h 20 m
                // gives "3시간 전".
                if (State == "working")
                    ElapsedDisplay = (int)elapsed.TotalMinutes == 0
                        ? $"{elapsed.Seconds}초"
                        : $"{(int)elapsed.TotalMinutes}분";
                else
                    ElapsedDisplay = elapsed.TotalSeconds < 60 ? "방금"
                        : elapsed.TotalMinutes < 60 ? $"{(int)elapsed.TotalMinutes}분 전"
                        : $"{(int)elapsed.TotalHours}시간 전";
            }
        }
        else
            ElapsedDisplay = "";
    }
}

public class ProjectTimeBarViewModel
{
    public string Name { get; }
    public string TimeDisplay { get; }
    public string Percent { get; }
    public Brush DotBrush { get; }
    public string Tooltip { get; }

    public ProjectTimeBarViewModel(string name, TimeSpan time, double totalSeconds, string accentHex)
    {
        Name = name;
        TimeDisplay = ProjectTimeTrackerService.FormatTime(time);
        // A zero total gives 0% instead of dividing by zero. For example, 30 minutes of a 2-hour
        // total gives 25%.
        var pct = totalSeconds > 0 ? (int)Math.Round(time.TotalSeconds / totalSeconds * 100) : 0;
        Percent = $"{pct}%";
        Tooltip = $"{name}  {TimeDisplay}  ({pct}%)";
        DotBrush = string.IsNullOrEmpty(accentHex) || !accentHex.StartsWith('#')
            ? new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55))
            : new SolidColorBrush((Color)ColorConverter.ConvertFromString(accentHex));
    }
}
