/*
 * Forwards toast requests to whatever handler the UI puts in Notifier; with no handler the call
 * does nothing, and exceptions from the handler are logged, not thrown.
 */
using System;

namespace Ixronex.Services;

/// <summary>앱 UI가 연결하는 경량 토스트 브리지.</summary>
public static class ToastService
{
    public static Action<string, string>? Notifier { get; set; }

    public static void Show(string title, string message)
    {
        try
        {
            Notifier?.Invoke(title, message);
        }
        catch (Exception ex)
        {
            LogService.Error("toast.show", ex);
        }
    }
}
