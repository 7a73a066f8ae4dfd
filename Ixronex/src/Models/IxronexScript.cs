using System;

namespace Ixronex.Models;

public class IxronexScript
{
    /// <summary>
    /// A fresh GUID on each construction; deserialized values replace it, so saved scripts keep
    /// their id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public string Command { get; set; } = "";
    /// <summary>
    /// PowerShell is the default shell when no value is given.
    /// </summary>
    public ShellType Shell { get; set; } = ShellType.PowerShell;
    public ExecMode ExecMode { get; set; }
    public OnExit OnExit { get; set; }
    public string Description { get; set; } = "";
    /// <summary>
    /// Null means no repository is bound to the script.
    /// </summary>
    public string? RepoPath { get; set; }
    public string? SubPath { get; set; }

    /// <summary>
    /// 既存 JSON には無いキー。deserialize 時は null のまま (互換性)。</summary>
    public string? RepoKey { get; set; }

    /// <summary>運用ポリシー: プロジェクト名。</summary>
    public string? ProjectName { get; set; }

    /// <summary>運用ポリシー: メモ。</summary>
    public string? Memo { get; set; }

    /// <summary>運用ログ: 累積実行回数。既存データは 0 で補填。</summary>
    public int RunCount { get; set; }

    /// <summary>運用ログ: 最終実行日時。null = 未実行 or 旧データ。</summary>
    public DateTime? LastRunAt { get; set; }

    /// <summary>運用ログ: 前回の終了コード。null = 未実行 or 旧データ。</summary>
    public int? LastExitCode { get; set; }

    /// <summary>
    /// Lists and combo boxes show the script name.
    /// </summary>
    public override string ToString() => Name;
}
