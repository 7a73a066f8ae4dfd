/*
 * Runs Velopack startup handling first, with auto-apply on startup turned off, then builds and
 * runs the WPF app.
 */
using System;
using Velopack;

namespace Ixronex;

public static class Program
{
    [STAThread]
    public static void Main()
    {
        VelopackApp.Build().SetAutoApplyOnStartup(false).Run();
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
