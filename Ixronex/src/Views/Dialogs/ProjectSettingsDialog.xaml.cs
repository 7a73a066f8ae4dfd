/*
 * Lets the user edit a project's name, icon, accent color, primary repository and local repository
 * folders, and hands the edits back through the Result properties without changing the project
 * object itself. The constructor builds one RepoEntry per project path, marking the primary one
 * and whether its folder exists on this machine. BuildAppearance then creates the emoji and color
 * buttons and loads the project's current icon and color. Palette clicks, SetColor and the two
 * text box handlers all update _currentIcon and _currentColor and then call RefreshAppearance,
 * which redraws the highlights and the preview from those two fields. _initializing keeps the text
 * handlers inert until that loading is done, and SaveButton_Click fills the results only when the
 * name is not blank.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Ixronex.Models;

namespace Ixronex.Views.Dialogs
{
    public partial class ProjectSettingsDialog : HandyControl.Controls.Window
    {
        /// <summary>
        /// Preset icons; BuildAppearance makes one button per string and stores it in _emojiButtons
        /// under that same string.
        /// </summary>
        private static readonly string[] Emojis = { "📁", "🚀", "💻", "🛠️", "📦", "🎨", "🔧", "📊", "🧪", "🌐", "📱", "🎮", "🤖", "📝", "🔒", "☁️", "⚙️", "💡", "🔥", "⭐" };
        /// <summary>
        /// Preset accents, all in #RRGGBB form so that NormalizeColor accepts each one; they also
        /// serve as the keys of _colorButtons.
        /// </summary>
        private static readonly string[] Colors = { "#D4D4D4", "#569CD6", "#4EC9B0", "#DCDCAA", "#CE9178", "#C586C0", "#F44747", "#6A9955", "#9CDCFE", "#FF8C00", "#FF6B6B", "#4FC3F7" };
        /// <summary>
        /// Saving with this color gives a null ResultColor, so the project stores no explicit
        /// accent.
        /// </summary>
        private const string DefaultColor = "#D4D4D4";

        private readonly IxronexProject _project;
        private readonly List<RepoEntry> _entries;
        private readonly Dictionary<string, Button> _emojiButtons = new();
        private readonly Dictionary<string, Button> _colorButtons = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Stays true until BuildAppearance has filled the icon and hex boxes; while it is true the
        /// TextChanged handlers return early, so setting those boxes during loading does not
        /// re-enter them.
        /// </summary>
        private bool _initializing = true;
        private string _currentIcon = "";
        private string _currentColor = DefaultColor;

        /// <summary>
        /// The Result properties are written only by SaveButton_Click, so they hold the edits only
        /// after the dialog returns true.
        /// </summary>
        public string ResultName { get; private set; } = "";
        public string? ResultPrimaryRepoPath { get; private set; }
        public string? ResultIcon { get; private set; }
        public string? ResultColor { get; private set; }
        public List<string> ResultRepoPaths { get; private set; } = new();

        public ProjectSettingsDialog(IxronexProject project)
        {
            _project = project;
            InitializeComponent();
            ProjectNameBox.Text = project.Name;
            // Separators are trimmed before taking the file name, so "C:\src\app\" gets the
            // display name "app". The primary match ignores case, and the status and brush reflect
            // whether the folder exists when the dialog opens.
            _entries = project.RepoPaths.Select(path => new RepoEntry
            {
                Path = path,
                DisplayName = System.IO.Path.GetFileName(path.TrimEnd('/', '\\')),
                IsPrimary = string.Equals(path, project.PrimaryRepoPath, StringComparison.OrdinalIgnoreCase),
                LocalStatus = Directory.Exists(path) ? "이 PC에 연결됨" : "설정 필요",
                StatusBrush = Directory.Exists(path) ? BrushFrom("#4EC9B0") : BrushFrom("#D8A657")
            }).ToList();
            // The pin marks the primary repo; every other row gets two spaces.
            foreach (var entry in _entries)
                entry.Glyph = entry.IsPrimary ? "📌" : "  ";
            RepoListBox.ItemsSource = _entries;
            // The selection at save time becomes the new primary, so the list opens on the current
            // primary, or on the first entry if none matches, or on nothing if there are no
            // entries.
            RepoListBox.SelectedItem = _entries.FirstOrDefault(e => e.IsPrimary) ?? _entries.FirstOrDefault();
            BuildAppearance();
            // Focus is set on Loaded because a control can only take keyboard focus once the
            // window is shown.
            Loaded += (_, _) => ProjectNameBox.Focus();
        }

        private void BuildAppearance()
        {
            foreach (var emoji in Emojis)
            {
                var button = new Button
                {
                    Content = emoji,
                    Tag = emoji,
                    Height = 34,
                    Margin = new Thickness(2),
                    FontSize = 18,
                    Background = BrushFrom("#2D2D2E"),
                    BorderBrush = Brushes.Transparent
                };
                // Picking a preset also writes it into CustomIconBox, whose TextChanged handler
                // sets the same value again.
                button.Click += (_, _) =>
                {
                    _currentIcon = emoji;
                    CustomIconBox.Text = emoji;
                    RefreshAppearance();
                };
                _emojiButtons[emoji] = button;
                EmojiGrid.Children.Add(button);
            }
            foreach (var color in Colors)
            {
                var button = new Button
                {
                    Tag = color,
                    Height = 34,
                    Margin = new Thickness(2),
                    Background = BrushFrom(color),
                    BorderBrush = Brushes.Transparent,
                    BorderThickness = new Thickness(2),
                    ToolTip = color
                };
                // Each foreach iteration has its own color variable, so every button sets its own
                // swatch.
                button.Click += (_, _) => SetColor(color);
                _colorButtons[color] = button;
                ColorGrid.Children.Add(button);
            }
            _currentIcon = _project.Icon ?? "";
            // A stored accent that is not in valid #RRGGBB form falls back to the default.
            _currentColor = NormalizeColor(_project.AccentColor) ?? DefaultColor;
            CustomIconBox.Text = _currentIcon;
            HexColorBox.Text = _currentColor;
            _initializing = false;
            RefreshAppearance();
        }

        /// <summary>
        /// Any typed text becomes the icon; a preset button is highlighted only when the text
        /// equals it exactly.
        /// </summary>
        private void CustomIconBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_initializing) return;
            _currentIcon = CustomIconBox.Text;
            RefreshAppearance();
        }

        /// <summary>
        /// Partial or invalid input such as "#12" is ignored, so the last valid color stays in use
        /// and BrushFrom only ever receives a parseable string.
        /// </summary>
        private void HexColorBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_initializing) return;
            var normalized = NormalizeColor(HexColorBox.Text);
            if (normalized == null) return;
            _currentColor = normalized;
            RefreshAppearance();
        }

        /// <summary>
        /// Clearing the box goes through CustomIconBox_TextChanged, which empties _currentIcon.
        /// </summary>
        private void ClearIcon_Click(object sender, RoutedEventArgs e) => CustomIconBox.Clear();
        private void ResetColor_Click(object sender, RoutedEventArgs e) => SetColor(DefaultColor);

        /// <summary>
        /// Writing HexColorBox.Text also fires HexColorBox_TextChanged, which normalizes the text
        /// to the same uppercase value, so the refresh runs twice.
        /// </summary>
        private void SetColor(string color)
        {
            _currentColor = color.ToUpperInvariant();
            HexColorBox.Text = _currentColor;
            RefreshAppearance();
        }

        private void RefreshAppearance()
        {
            foreach (var (emoji, button) in _emojiButtons)
                button.BorderBrush = emoji == _currentIcon ? BrushFrom("#569CD6") : Brushes.Transparent;
            foreach (var (color, button) in _colorButtons)
                button.BorderBrush = color.Equals(_currentColor, StringComparison.OrdinalIgnoreCase) ? Brushes.White : Brushes.Transparent;
            PreviewIcon.Text = _currentIcon;
            PreviewName.Text = ProjectNameBox?.Text ?? _project.Name;
            PreviewName.Foreground = BrushFrom(_currentColor);
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // A blank or whitespace-only name marks the box and keeps the dialog open.
            var name = ProjectNameBox.Text.Trim();
            if (name.Length == 0)
            {
                ProjectNameBox.BorderBrush = Brushes.OrangeRed;
                return;
            }

            ResultName = name;
            // The selected row's path, which may have been relocated, becomes the primary. With
            // nothing selected it falls back to the project's first original path, or null when
            // the project has no paths.
            ResultPrimaryRepoPath = (RepoListBox.SelectedItem as RepoEntry)?.Path
                ?? _project.RepoPaths.FirstOrDefault();
            // A blank icon and the default color are both returned as null.
            ResultIcon = string.IsNullOrWhiteSpace(_currentIcon) ? null : _currentIcon;
            ResultColor = _currentColor.Equals(DefaultColor, StringComparison.OrdinalIgnoreCase) ? null : _currentColor;
            // Paths are returned in list order and include any folders chosen in
            // ChooseRepoLocation_Click.
            ResultRepoPaths = _entries.Select(b => b.Path).ToList();
            DialogResult = true;
        }

        private void ChooseRepoLocation_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button) return;
            // Each row's button carries its RepoEntry in Tag; any other sender is ignored.
            if (button.Tag is not RepoEntry entry) return;
            var dialog = new OpenFolderDialog
            {
                Title = $"{entry.DisplayName} 레포 위치 선택"
            };
            // The picker opens in the current folder only when that folder exists here.
            if (Directory.Exists(entry.Path)) dialog.InitialDirectory = entry.Path;
            if (dialog.ShowDialog(this) != true) return;
            entry.Path = dialog.FolderName;
            entry.DisplayName = System.IO.Path.GetFileName(entry.Path.TrimEnd('/', '\\'));
            entry.LocalStatus = "이 PC에 연결됨";
            entry.StatusBrush = BrushFrom("#4EC9B0");
            // RepoEntry raises no change notifications, so the list must be refreshed to show the
            // new path and status.
            RepoListBox.Items.Refresh();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        /// <summary>
        /// Accepts only "#" followed by six hex digits, after trimming. For example " #4ec9b0 "
        /// becomes "#4EC9B0", while "#FFF" and "4EC9B0" return null.
        /// </summary>
        private static string? NormalizeColor(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            var normalized = value.Trim();
            if (normalized.Length != 7 || normalized[0] != '#' || !normalized.Skip(1).All(Uri.IsHexDigit)) return null;
            return normalized.ToUpperInvariant();
        }

        /// <summary>
        /// This throws on text the converter cannot parse; the callers pass only preset colors,
        /// fixed literals or normalized values.
        /// </summary>
        private static SolidColorBrush BrushFrom(string color) => new((Color)ColorConverter.ConvertFromString(color));

        /// <summary>
        /// The row model for the repo list: plain settable properties that raise no change
        /// notifications.
        /// </summary>
        public class RepoEntry
        {
            public string Path { get; set; } = "";
            public string DisplayName { get; set; } = "";
            public bool IsPrimary { get; set; }
            public string Glyph { get; set; } = "  ";
            public string LocalStatus { get; set; } = "";
            public Brush StatusBrush { get; set; } = Brushes.Gray;
        }
    }
}
