using Ixronex.Services;
using Ixronex.ViewModels;

namespace Ixronex.Views;

/// <summary>
/// One tab in the terminal content viewer's tree: the scan row it stands for, its read status
/// and the text read from it.
/// </summary>
public sealed class TerminalTabContentNode : BaseViewModel
{
    private string _statusDetail = "대기";
    private string _content = "";
    private string _statusMark = "·";

    public required DesktopTerminalInfo Terminal { get; init; }

    /// <summary>Status mark, tab title and, for owned tabs, the tab id.</summary>
    public string DisplayName
    {
        get
        {
            var title = string.IsNullOrWhiteSpace(Terminal.TabTitle) ? Terminal.BaseTitle : Terminal.TabTitle;
            return string.IsNullOrEmpty(Terminal.TabId)
                ? $"{_statusMark} {title}"
                : $"{_statusMark} {title}  [{Terminal.TabId}]";
        }
    }

    /// <summary>What happened to the read, e.g. "읽음 12:03:04 · 812자 · 업로드됨".</summary>
    public string StatusDetail
    {
        get => _statusDetail;
        private set => SetProperty(ref _statusDetail, value);
    }

    /// <summary>The text read from the tab, or why there is none.</summary>
    public string Content
    {
        get => _content;
        private set => SetProperty(ref _content, value);
    }

    public void SetReading()
    {
        SetMark("…");
        StatusDetail = "읽는 중…";
    }

    public void SetResult(TerminalReadResult result)
    {
        if (result.IsCaptured)
        {
            SetMark("✓");
            StatusDetail = $"읽음 {result.CapturedAtUtc.ToLocalTime():HH:mm:ss} · {result.Content.Length}자";
            Content = result.Content;
            return;
        }
        SetMark("✕");
        StatusDetail = string.IsNullOrEmpty(result.Reason) ? result.Status.ToString() : $"{result.Status} · {result.Reason}";
        Content = $"(원문 없음: {StatusDetail})";
    }

    public void SetUploadResult(bool uploaded) =>
        StatusDetail += uploaded ? " · 업로드됨" : " · 업로드 실패";

    private void SetMark(string mark)
    {
        _statusMark = mark;
        OnPropertyChanged(nameof(DisplayName));
    }
}
