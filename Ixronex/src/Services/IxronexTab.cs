using System;

namespace Ixronex.Services;

/// <summary>Ixronex 開的一個 tab 的紀錄（ixronex.json owned tabs）。</summary>
public record IxronexTab(
    string TabId,
    string RepoKey,
    int PsPid,
    DateTime OpenedAt
);
