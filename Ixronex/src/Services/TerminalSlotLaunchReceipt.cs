/*
 * Tracks a pending terminal launch in a per-slot receipt file until the launch is confirmed or
 * proven dead. Write creates the receipt, and IsUnconfirmed reports whether it is still open.
 * Acknowledge deletes it once the recorded shell is alive and started after the request, while
 * ClearProvenDead deletes it only when death is verified. RequestedUtc is the cutoff for every
 * check.
 */
namespace Ixronex.Services;

public static class TerminalSlotLaunchReceipt
{
    private static string FilePath(Ixronex.Models.TerminalSlot slot, string? directory) =>
        System.IO.Path.Combine(directory ?? Ixronex.Services.IxronexTabService.TabsDir, slot.Id + ".launch");
    /// <summary>
    /// A null result, a mismatched id or a blank attempt throws IOException, and file or JSON
    /// errors also propagate.
    /// </summary>
    private static Receipt Read(Ixronex.Models.TerminalSlot slot, string? directory) =>
        System.Text.Json.JsonSerializer.Deserialize<Receipt>(System.IO.File.ReadAllText(FilePath(slot, directory))) is { } r && r.Id == slot.Id && !string.IsNullOrWhiteSpace(r.Attempt)
            ? r : throw new System.IO.IOException("이전 실행 예약의 소유자를 확인하지 못했습니다.");
    public static bool IsUnconfirmed(Ixronex.Models.TerminalSlot slot, string? directory = null)
    {
        if (!System.IO.File.Exists(FilePath(slot, directory))) return false;
        // Example: a request at 10:00 with a shell started at 09:59, or with no recorded start,
        // gives true. Any read failure also counts as unconfirmed.
        try { return slot.ShellStartedUtc is not { } s || s < Read(slot, directory).RequestedUtc; } catch { return true; }
    }
    public static void ClearProvenDead(Ixronex.Models.TerminalSlot slot, bool processDeathVerified, string? directory = null)
    {
        if (!System.IO.File.Exists(FilePath(slot, directory))) return;
        var receipt = Read(slot, directory);
        // The receipt is kept when death isn't verified or a shell started at or after the
        // request, because that shell may be the new launch.
        if (!processDeathVerified ||
            (slot.ShellStartedUtc is { } shellStartedUtc && shellStartedUtc >= receipt.RequestedUtc))
            throw new System.IO.IOException("이전 실행이 표식을 쓰기 전에 중단돼 생존 확인 중입니다. 기존 TERMINALS와 창 없는 세션을 확인해 주세요. 추가 생성하지 않습니다.");
        System.IO.File.Delete(FilePath(slot, directory));
    }
    public static void Write(Ixronex.Models.TerminalSlot slot, string? directory = null)
    {
        if (!Ixronex.Services.TerminalSlotStore.IsValidId(slot.Id) || slot.LaunchAttemptId is not { } attempt || slot.StartRequestedUtc is not { } requested)
            throw new System.IO.IOException("영속 실행 예약이 없습니다.");
        var path = FilePath(slot, directory);
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        // CreateNew makes a second reservation for the same slot fail while a receipt exists.
        using var stream = new System.IO.FileStream(path, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.Read);
        System.Text.Json.JsonSerializer.Serialize(stream, new Receipt(slot.Id, attempt, requested));
        stream.Flush(true);
    }
    public static void Acknowledge(Ixronex.Models.TerminalSlot slot, string? directory = null)
    {
        if (!System.IO.File.Exists(FilePath(slot, directory))) return;
        var receipt = Read(slot, directory);
        if (receipt.Attempt != slot.LaunchAttemptId) throw new System.IO.IOException("실행 예약 세대가 바뀌었습니다.");
        // The slot's .json tab file supplies psPid. GetProcessById throws if no such process is
        // running.
        using var doc = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(System.IO.Path.Combine(directory ?? Ixronex.Services.IxronexTabService.TabsDir, slot.Id + ".json")));
        using var psProcess = System.Diagnostics.Process.GetProcessById(doc.RootElement.GetProperty("psPid").GetInt32());
        // StartTime is local time, so it is converted to UTC before comparing it with the request
        // time.
        if (psProcess.HasExited || psProcess.StartTime.ToUniversalTime() < receipt.RequestedUtc) throw new System.IO.IOException("새 실행의 셸 표식을 확인하지 못했습니다.");
        System.IO.File.Delete(FilePath(slot, directory));
    }
    private sealed record Receipt(string Id, string Attempt, System.DateTime RequestedUtc);
}
