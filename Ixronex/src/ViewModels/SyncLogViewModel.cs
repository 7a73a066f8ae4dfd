/*
 * Collects per-repository sync log lines plus panel visibility and running flags, and marshals
 * each change onto the WPF dispatcher so background work can call it. Open clears old lines and
 * shows the panel synchronously, so lines appended after it returns come after the clear. Append
 * and AppendSeparator queue additions asynchronously with BeginInvoke, and Finish clears the
 * running flag synchronously.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Ixronex.ViewModels;

public record SyncLogLine(string RepoName, string Text, SyncLogKind Kind);

public class SyncLogViewModel : INotifyPropertyChanged
{
    public ObservableCollection<SyncLogLine> Lines { get; } = new();

    private bool _isVisible;
    public bool IsVisible
    {
        get => _isVisible;
        // Raises the change notice on every set, even when the value is unchanged.
        set { _isVisible = value; OnPropertyChanged(nameof(IsVisible)); }
    }

    private bool _isRunning;
    public bool IsRunning
    {
        get => _isRunning;
        set
        {
            _isRunning = value;
            OnPropertyChanged(nameof(IsRunning));
        }
    }

    public void Open()
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            Lines.Clear();
            IsVisible = true;
            IsRunning = true;
        });
    }

    public void Finish()
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() => IsRunning = false);
    }

    public void Append(string repoName, string text, SyncLogKind kind)
    {
        System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
            Lines.Add(new SyncLogLine(repoName, text, kind)));
    }

    public void AppendSeparator()
    {
        System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
            Lines.Add(new SyncLogLine("", "────────────────────────", SyncLogKind.Info)));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
