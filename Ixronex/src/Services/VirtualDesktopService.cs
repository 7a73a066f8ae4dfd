/*
 * Wraps the shell's IVirtualDesktopManager COM object and the Explorer registry keys for virtual
 * desktops. It finds which desktop a window is on, moves windows between desktops, lists desktops
 * with their names and switches desktops. The COM object is created once in the constructor; if
 * that fails, the COM-backed calls return false or Guid.Empty. The current desktop and the desktop
 * order come from the registry. Switching presses Win+Ctrl+arrow once per step, counting steps
 * from the GetAllDesktops order. Exceptions are caught and become false, null or empty results.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Interop;
using Ixronex.Helpers;

namespace Ixronex.Services;

/// <summary>
/// 가상 데스크톱 IVirtualDesktopManager COM 인터페이스 래퍼.
/// 창의 데스크톱 조회·이동과 데스크톱 전환 기능을 제공한다.
/// </summary>
public partial class VirtualDesktopService
{
    /// <summary>
    /// PreserveSig makes each method return its HRESULT instead of throwing; callers treat 0 as
    /// success.
    /// </summary>
    [ComImport, Guid("a5cd92ff-29be-454c-8d04-d82879fb3f1b"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IVirtualDesktopManager
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int IsWindowOnCurrentVirtualDesktop(nint hWnd, out bool onCurrentDesktop);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetWindowDesktopId(nint hWnd, out Guid desktopId);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int MoveWindowToDesktop(nint hWnd, ref Guid desktopId);
    }

    private readonly IVirtualDesktopManager? _mgr;

    public bool IsAvailable => _mgr is not null;

    public VirtualDesktopService()
    {
        // If creating or casting the COM object throws, _mgr stays null and IsAvailable is false.
        try { _mgr = (IVirtualDesktopManager)new VirtualDesktopManagerClass(); }
        catch { _mgr = null; }
    }

    /// <summary>창이 현재 활성 데스크톱에 있는지 확인. 실패 시 false.</summary>
    public bool IsWindowOnCurrentDesktop(nint hwnd)
    {
        if (_mgr is null || hwnd == nint.Zero) return false;
        try
        {
            // Counts as true only when the call succeeds and reports the window as on the current
            // desktop.
            return _mgr.IsWindowOnCurrentVirtualDesktop(hwnd, out bool onCurrent) == 0 && onCurrent;
        }
        catch { return false; }
    }

    /// <summary>창이 속한 데스크톱 ID. 실패 시 Guid.Empty.</summary>
    public Guid GetWindowDesktopId(nint hwnd)
    {
        if (_mgr is null || hwnd == nint.Zero) return Guid.Empty;
        try
        {
            return _mgr.GetWindowDesktopId(hwnd, out Guid id) == 0 ? id : Guid.Empty;
        }
        catch { return Guid.Empty; }
    }

    /// <summary>현재 데스크톱 ID. 레지스트리 값을 우선하고, 없으면 메인 창이 속한 데스크톱으로 판단한다.</summary>
    public Guid GetCurrentDesktopId()
    {
        // The registry value comes first; the main window's desktop is used only when that value
        // is missing or unreadable.
        var registryId = GetCurrentDesktopIdFromRegistry();
        if (registryId != Guid.Empty) return registryId;

        if (_mgr is null) return Guid.Empty;
        try
        {
            // COM 오류는 크래시가 아니라 Empty 반환으로 처리.
            var hwnd = new WindowInteropHelper(Application.Current.MainWindow).EnsureHandle();
            if (hwnd == nint.Zero) return Guid.Empty;
            return _mgr.GetWindowDesktopId(hwnd, out var id) == 0 ? id : Guid.Empty;
        }
        catch { return Guid.Empty; }
    }

    private static Guid GetCurrentDesktopIdFromRegistry()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(VirtualDesktopsRegPath);
            // The value must be exactly 16 bytes, the size of one Guid.
            if (key?.GetValue("CurrentVirtualDesktop") is not byte[] bytes || bytes.Length != 16)
            {
                return Guid.Empty;
            }
            return new Guid(bytes);
        }
        catch { return Guid.Empty; }
    }

    /// <summary>가상 데스크톱 ID로 이름을 조회한다. 이름이 없으면 null.</summary>
    public string? TryGetDesktopName(Guid desktopId)
    {
        if (desktopId == Guid.Empty) return null;
        try
        {
            // The "B" format wraps the GUID in braces, e.g. {xxxxxxxx-xxxx-...}, to form the
            // subkey name under Desktops.
            var path = $@"{DesktopsRegPath}\{desktopId:B}";
            using var key = Registry.CurrentUser.OpenSubKey(path);
            var name = key?.GetValue("Name") as string;
            return string.IsNullOrWhiteSpace(name) ? null : name;
        }
        catch { return null; }
    }

    private const string DesktopsRegPath =
        @"Software\Microsoft\Windows\CurrentVersion\Explorer\VirtualDesktops\Desktops";
    private const string VirtualDesktopsRegPath =
        @"Software\Microsoft\Windows\CurrentVersion\Explorer\VirtualDesktops";

    public bool TryMoveWindowToDesktop(nint hwnd, Guid targetDesktopId)
    {
        // An empty target is rejected before any COM call.
        if (_mgr is null || hwnd == nint.Zero || targetDesktopId == Guid.Empty) return false;
        try { return _mgr.MoveWindowToDesktop(hwnd, ref targetDesktopId) == 0; }
        catch { return false; }
    }

    /// <summary>
    /// 지정한 데스크톱으로 Win+Ctrl+방향키 입력을 보내 전환을 요청한다.
    /// 목표가 현재와 같으면 true를 반환해 이동 실패로 잘못 판정하지 않는다.
    /// </summary>
    public void SwitchToDesktop(Guid targetDesktopId) =>
        SwitchToDesktop(targetDesktopId, null);

    /// <summary>
    /// Returns false if the current desktop is unknown, if either desktop is missing from the list,
    /// or if the predicate stops the switch. Returns true if the target is already current or all
    /// steps were sent. With current index 1 and target index 3, it presses right twice with one
    /// pause between.
    /// </summary>
    public bool SwitchToDesktop(Guid targetDesktopId, Func<bool>? continuePredicate)
    {
        var desktops = GetAllDesktops();
        var currentId = GetCurrentDesktopId();
        if (currentId == Guid.Empty) return false;

        var currentIndex = desktops.FindIndex(item => item.Id == currentId);
        var targetIndex = desktops.FindIndex(item => item.Id == targetDesktopId);
        if (currentIndex < 0 || targetIndex < 0) return false;
        if (currentIndex == targetIndex) return true;

        var direction = targetIndex - currentIndex;
        var isRight = direction > 0;
        var steps = Math.Abs(direction);
        // The right-arrow key code when moving right, otherwise left.
        var arrow = (ushort)(isRight ? 0x27 : 0x25);

        // Explorer의 Win+Ctrl+Right/Left는 데스크톱 순서상 인접 데스크톱으로 이동한다.
        for (var i = 0; i < steps; i++)
        {
            // The predicate is checked before each step, so the caller can stop partway; steps
            // already sent are not undone.
            if (continuePredicate != null && !continuePredicate())
            {
                return false;
            }

            var inputs = new Win32Api.INPUT[]
            {
                Win32Api.KeyDown(Win32Api.VK_LWIN),
                Win32Api.KeyDown(0xA2),
                Win32Api.KeyDown(arrow),
                Win32Api.KeyUp(arrow),
                Win32Api.KeyUp(0xA2),
                Win32Api.KeyUp(Win32Api.VK_LWIN),
            };
            // All six events go in one SendInput call: Win, Ctrl and the arrow are pressed, then
            // released in reverse order.
            Win32Api.SendInput((uint)inputs.Length, inputs,
                Marshal.SizeOf<Win32Api.INPUT>());
            // The pause happens only when more steps remain.
            if (i + 1 < steps)
                Thread.Sleep(120); // 다음 이동은 Explorer가 현재 데스크톱 변경을 처리하도록 기다린다.
        }

        // true means every key press was sent, not that Explorer confirmed the switch.
        return true;
    }

    /// <summary>모든 가상 데스크톱 ID와 이름을 레지스트리 순서대로 반환. 이름은 번호 폴백을 위해 null일 수 있다.</summary>
    public List<(Guid Id, string? Name)> GetAllDesktops()
    {
        var result = new List<(Guid, string?)>();
        try
        {
            // Maps each desktop GUID to its name; subkeys whose names are not GUIDs are skipped,
            // and blank names become null.
            var names = new Dictionary<Guid, string?>();
            using (var desktopsKey = Registry.CurrentUser.OpenSubKey(DesktopsRegPath))
            {
                if (desktopsKey is not null)
                {
                    foreach (var sub in desktopsKey.GetSubKeyNames())
                    {
                        if (!Guid.TryParse(sub, out var id)) continue;
                        using var key = desktopsKey.OpenSubKey(sub);
                        var name = key?.GetValue("Name") as string;
                        names[id] = string.IsNullOrWhiteSpace(name) ? null : name;
                    }
                }
            }

            using var idsKey = Registry.CurrentUser.OpenSubKey(VirtualDesktopsRegPath);
            var raw = idsKey?.GetValue("VirtualDesktopIDs") as byte[];
            // VirtualDesktopIDs packs 16-byte GUIDs in desktop order, so 48 bytes give three
            // desktops. An ID with no Desktops subkey gets a null name. If the value is missing or
            // its length is not a multiple of 16, the dictionary's entries are used instead.
            if (raw is not null && raw.Length % 16 == 0)
            {
                for (int i = 0; i < raw.Length; i += 16)
                {
                    var id = new Guid(raw[i..(i + 16)]);
                    names.TryGetValue(id, out var name);
                    result.Add((id, name));
                }
            }
            else
            {
                foreach (var (id, name) in names) result.Add((id, name));
            }
        }
        catch { }
        // If an exception stops the loop partway, the entries added before it are still returned.
        return result;
    }
}
