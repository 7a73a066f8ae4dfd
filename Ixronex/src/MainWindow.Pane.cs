/*
 * Declares the main window's three private layout modes, named Wide, Narrow and Compact.
 */
namespace Ixronex;

public partial class MainWindow
{
    private enum LayoutMode
    {
        Wide,
        Narrow,
        Compact,
    }
}
