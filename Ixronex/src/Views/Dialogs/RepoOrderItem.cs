/*
 * Holds one repository path for an ordering list, using its last folder segment as the name and
 * ignoring trailing separators.
 */
#nullable enable
using System.Windows;
using System.IO;
using System.Windows.Controls;

namespace Ixronex.Views.Dialogs
{
    public sealed record RepoOrderItem(string Path)
    {
        public string Name => System.IO.Path.GetFileName(Path.TrimEnd('\\', '/'));
    }
}
