namespace Ixronex.Services;

public partial class TerminalMonitorService : IDisposable
{
}
