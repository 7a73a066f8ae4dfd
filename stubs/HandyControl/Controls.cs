// Stand-in for HandyControl (not served by NuGet): the window base, message box and card the app
// names, as plain WPF.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("https://handyorg.github.io/handycontrol", "HandyControl.Controls")]

namespace HandyControl.Controls
{
    /// <summary>The base of the app's windows and dialogs: a plain WPF window.</summary>
    public class Window : System.Windows.Window
    {
    }

    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
            => System.Windows.MessageBox.Show(messageBoxText, caption, button, icon);
    }

    public class Card : ContentControl
    {
    }
}

namespace HandyControl.Data
{
    public enum MessageBoxButton { OK, OKCancel, YesNoCancel, YesNo }

    public enum MessageBoxResult { None, OK, Cancel, Yes, No }
}
