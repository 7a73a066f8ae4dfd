/*
 * Holds a repository's absolute path and derives its folder name from it.
 */
using System;
using System.IO;

namespace Ixronex.Models;

/// <summary>
/// Name trims trailing slashes first, so "C:\repo\" still yields "repo".
/// </summary>
public class IxronexRepo
{
    /// <summary>本体リポジトリの絶対パス</summary>
    public string Path { get; set; } = "";

    /// <summary>リポジトリのフォルダ名（パス末尾）</summary>
    public string Name => System.IO.Path.GetFileName(Path.TrimEnd(new[] { '/', '\\' }));
}
