/*
 * Ties a desktop GUID and name to a project, along with the Ixronex window's position, size and
 * state there.
 */
using System;
using System.Windows;

namespace Ixronex.Models;

public class DesktopBinding
{
    public Guid DesktopId { get; set; }
    public string DesktopName { get; set; }
    public string ProjectName { get; set; } = "";
    public double IxronexLeft { get; set; }
    public double IxronexTop { get; set; }
    /// <summary>
    /// Width and height default to 1100 by 700 until they are set.
    /// </summary>
    public double IxronexWidth { get; set; } = 1100;
    public double IxronexHeight { get; set; } = 700;
    public WindowState IxronexState { get; set; }
}
