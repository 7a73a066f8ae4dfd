using System.Collections.ObjectModel;

namespace Ixronex.ViewModels;

/// <summary>
/// One file or folder of the explorer tree. A folder reads its children only when first
/// expanded; until then it holds one placeholder child so the tree shows an expander. Folders come first, each group sorted by name; hidden build and VCS folders are left
/// out.
/// </summary>
public class FileTreeNodeViewModel : BaseViewModel
{
    /// <summary>Folder names never listed in the tree.</summary>
    private static readonly HashSet<string> SkippedFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", ".vs", "node_modules", "bin", "obj",
    };

    private static readonly FileTreeNodeViewModel Placeholder = new();

    private readonly ObservableCollection<FileTreeNodeViewModel> _children = new();
    private bool _loaded;
    private bool _isExpanded;

    public FileTreeNodeViewModel(string path, bool isDirectory)
    {
        FullPath = path;
        IsFolder = isDirectory;
        var trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        Name = Path.GetFileName(trimmed) is { Length: > 0 } name ? name : path;
        if (isDirectory) _children.Add(Placeholder);
        else _loaded = true;
    }

    private FileTreeNodeViewModel()
    {
        FullPath = "";
        Name = "";
        _loaded = true;
    }

    public string FullPath { get; }
    public string Name { get; }
    public bool IsFolder { get; }

    /// <summary>Folder glyph or file glyph for the tree row.</summary>
    public string Icon => IsFolder ? "📁" : "📄";

    /// <summary>The folder's entries once it has been expanded; before that one placeholder.</summary>
    public ObservableCollection<FileTreeNodeViewModel> Children => _children;

    /// <summary>Expanding a folder loads its entries.</summary>
    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (!SetProperty(ref _isExpanded, value)) return;
            if (value) EnsureLoaded();
        }
    }

    private void EnsureLoaded()
    {
        if (_loaded) return;
        _loaded = true;
        _children.Clear();

        List<string> dirs, files;
        try
        {
            dirs = Directory.EnumerateDirectories(FullPath)
                .Where(d => !SkippedFolders.Contains(Path.GetFileName(d)))
                .OrderBy(d => Path.GetFileName(d), StringComparer.OrdinalIgnoreCase)
                .ToList();
            files = Directory.EnumerateFiles(FullPath)
                .OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable folder shows as empty.
            return;
        }

        foreach (var dir in dirs) _children.Add(new FileTreeNodeViewModel(dir, isDirectory: true));
        foreach (var file in files) _children.Add(new FileTreeNodeViewModel(file, isDirectory: false));
    }
}
