using System;
using System.Threading.Tasks;
using Velopack;
using Ixronex.Services;

namespace Ixronex;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Helper modes return before Velopack and WPF start, so they open no window; the helper's
        // result becomes the process exit code.
        if (args.Length == 1 && args[0] == "--terminal-activation-helper")
        {
            Environment.ExitCode = Task.Run(TerminalSlotActivationHelper.Run).GetAwaiter().GetResult();
            return;
        }

        if (args.Length == 1 && args[0] == "--terminal-desktop-move-helper")
        {
            Environment.ExitCode = Task.Run(TerminalDesktopMoveHelper.Run).GetAwaiter().GetResult();
            return;
        }

        VelopackApp.Build()
            .SetAutoApplyOnStartup(false)
            .Run();

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
