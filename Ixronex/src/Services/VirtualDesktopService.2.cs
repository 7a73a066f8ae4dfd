/*
 * Wraps the Windows virtual desktop COM manager and the per-user registry data under
 * Explorer\VirtualDesktops to query desktops, read their names, move windows and switch desktops.
 * The COM object is created once in the constructor. Each COM-based method returns false or
 * Guid.Empty when the manager is absent, the handle is zero, the call returns a nonzero HRESULT or
 * it throws. Desktop order and the current desktop come from the registry. SwitchToDesktop uses
 * that order to turn a target GUID into a count of Win+Ctrl+arrow keystrokes sent as synthetic
 * input.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using Microsoft.Win32;

namespace Ixronex.Services;

public partial class VirtualDesktopService
{
    private const string DesktopsRegPath =
        @"Software\Microsoft\Windows\CurrentVersion\Explorer\VirtualDesktops\Desktops";
    private const string VirtualDesktopsRegPath =
        @"Software\Microsoft\Windows\CurrentVersion\Explorer\VirtualDesktops";

    private readonly IVirtualDesktopManager? _mgr;

    public bool IsAvailable => _mgr != null;

    public VirtualDesktopService()
    {
        // If creating the COM object fails, the service still works, but IsAvailable is false and
        // the COM-based methods return their failure values.
        try { _mgr = (IVirtualDesktopManager)new VirtualDesktopManagerImpl(); }
        catch { _mgr = null; }
    }

    public bool IsWindowOnCurrentDesktop(IntPtr hwnd)
    {
        if (_mgr == null || hwnd == IntPtr.Zero) return false;
        // The call returns an HRESULT, so success needs both 0 and on being true.
        try { return _mgr.IsWindowOnCurrentVirtualDesktop(hwnd, out bool on) == 0 && on; }
        catch { return false; }
    }

    /// <summary>
    /// 창이 속한 가상 데스크톱 GUID를 반환한다. 실패 시 <see cref="Guid.Empty"/>.
    /// </summary>
    public Guid GetWindowDesktopId(IntPtr hwnd)
    {
        if (_mgr == null || hwnd == IntPtr.Zero) return Guid.Empty;
        try { return _mgr.GetWindowDesktopId(hwnd, out Guid id) == 0 ? id : Guid.Empty; }
        catch { return Guid.Empty; }
    }

    /// <summary>
    /// 현재 활성 가상 데스크톱 GUID. 우선 HKCU의 CurrentVirtualDesktop 레지스트리에서
    /// 읽고, 실패하면 메인 창 핸들로 IVirtualDesktopManager 를 조회하는 폴백 사용.
    /// </summary>
    public Guid GetCurrentDesktopId()
    {
        var id = GetCurrentDesktopIdFromRegistry();
        if (id != Guid.Empty) return id;

        if (_mgr == null) return Guid.Empty;
        try
        {
            // EnsureHandle creates the main window's handle if it doesn't exist yet; any exception
            // here yields Guid.Empty.
            var hwnd = new WindowInteropHelper(System.Windows.Application.Current.MainWindow).EnsureHandle();
            if (hwnd == IntPtr.Zero) return Guid.Empty;
            return _mgr.GetWindowDesktopId(hwnd, out var guid) == 0 ? guid : Guid.Empty;
        }
        catch { return Guid.Empty; }
    }

    /// <summary>
    /// HKCU\...\VirtualDesktops\CurrentVirtualDesktop 값(REG_BINARY 16바이트)을 Guid 로 변환.
    /// 값이 없거나 16 바이트가 아니면 Guid.Empty.
    /// </summary>
    private static Guid GetCurrentDesktopIdFromRegistry()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(VirtualDesktopsRegPath);
            // A missing key, a missing value, or a value that isn't exactly 16 bytes is treated as
            // unknown.
            if (key?.GetValue("CurrentVirtualDesktop") is not byte[] bytes || bytes.Length != 16)
                return Guid.Empty;
            // The 16 bytes go straight into Guid(byte[]), the same conversion GetAllDesktops
            // applies to each 16-byte slice of the order array.
            return new Guid(bytes);
        }
        catch { return Guid.Empty; }
    }

    /// <summary>
    /// 레지스트리에서 가상 데스크톱의 이름을 조회. 사용자 정의 이름이 없거나
    /// 조회 실패 시 null. 호출자가 "Desktop N" 같은 폴백 라벨을 만들도록 null 반환.
    /// </summary>
    public string? TryGetDesktopName(Guid desktopId)
    {
        if (desktopId == Guid.Empty) return null;
        try
        {
            // The B format wraps the GUID in braces, so the path ends in a braced GUID used as the
            // subkey name.
            var path = $@"{DesktopsRegPath}\{desktopId:B}";
            using var key = Registry.CurrentUser.OpenSubKey(path);
            var name = key?.GetValue("Name") as string;
            // Whitespace-only names count as unnamed.
            return string.IsNullOrWhiteSpace(name) ? null : name;
        }
        catch { return null; }
    }

    public bool TryMoveWindowToDesktop(IntPtr hwnd, Guid targetDesktopId)
    {
        if (_mgr == null || hwnd == IntPtr.Zero || targetDesktopId == Guid.Empty) return false;
        // The COM signature takes the GUID by ref; success is HRESULT 0.
        try { return _mgr.MoveWindowToDesktop(hwnd, ref targetDesktopId) == 0; }
        catch { return false; }
    }

    public void SwitchToDesktop(Guid targetDesktopId)
    {
        SwitchToDesktop(targetDesktopId, null);
    }

    /// <summary>
    /// 현재 데스크톱에서 targetDesktopId까지 이동 — Win+Ctrl+화살표를 N번 SendInput으로
    /// 보낸다(방향은 인덱스 차이의 부호). 레지스트리 VirtualDesktopIDs 배열 순서를
    /// 이용해 결정적으로 산출한다. 각 스텝 전에 <paramref name="continuePredicate"/> 를
    /// 확인해 false 이면 즉시 멈추고 false 를 반환한다.
    /// </summary>
    public bool SwitchToDesktop(Guid targetDesktopId, Func<bool>? continuePredicate)
    {
        // Order and current desktop are read fresh on each call; a failed registry read gives an
        // empty list, so both indices are -1 and the method returns false.
        var desktops = GetAllDesktops();
        var currentId = GetCurrentDesktopId();
        if (currentId == Guid.Empty) return false;

        var currentIndex = desktops.FindIndex(d => d.id == currentId);
        var targetIndex = desktops.FindIndex(d => d.id == targetDesktopId);
        if (currentIndex < 0 || targetIndex < 0) return false;
        // Already on the target: nothing is sent and the switch counts as done.
        if (currentIndex == targetIndex) return true;

        // Example: current index 1 and target index 3 give delta 2, VK_RIGHT and two steps;
        // current 3 and target 0 give VK_LEFT and three steps.
        var delta = targetIndex - currentIndex;
        var step = delta > 0 ? (ushort)0x27 : (ushort)0x25; // VK_RIGHT : VK_LEFT
        var count = Math.Abs(delta);

        for (var i = 0; i < count; i++)
        {
            // Checked before every step, including the first, so a predicate that is already false
            // sends nothing.
            if (continuePredicate is not null && !continuePredicate()) return false;
            // Each step is one batch of six events: Win and Ctrl go down, the arrow goes down and
            // up, then Ctrl and Win are released in reverse order.
            Ixronex.Helpers.Win32Api.SendInput(6,
            [
                Ixronex.Helpers.Win32Api.KeyDown(0x5B), // VK_LWIN
                Ixronex.Helpers.Win32Api.KeyDown(0xA2), // VK_LCONTROL
                Ixronex.Helpers.Win32Api.KeyDown(step),
                Ixronex.Helpers.Win32Api.KeyUp(step),
                Ixronex.Helpers.Win32Api.KeyUp(0xA2),
                Ixronex.Helpers.Win32Api.KeyUp(0x5B),
            ], System.Runtime.InteropServices.Marshal.SizeOf<Ixronex.Helpers.Win32Api.INPUT>());
            // The pause happens only between steps and only when a predicate was given; without
            // one, all steps are sent back to back.
            if (continuePredicate is not null && i + 1 < count)
                System.Threading.Thread.Sleep(120);
        }
        // True means every step was sent; the current desktop isn't read again to confirm the
        // switch.
        return true;
    }

    /// <summary>
    /// 시스템이 알고 있는 가상 데스크톱 목록을 VirtualDesktopIDs 배열 순서대로 반환한다.
    /// </summary>
    public List<(Guid id, string? name)> GetAllDesktops()
    {
        var result = new List<(Guid, string?)>();
        try
        {
            // Names keyed by GUID from the Desktops subkeys; subkeys whose names don't parse as a
            // GUID are skipped, and blank names are stored as null.
            var nameMap = new Dictionary<Guid, string?>();
            using (var key = Registry.CurrentUser.OpenSubKey(DesktopsRegPath))
            {
                if (key != null)
                {
                    foreach (var name in key.GetSubKeyNames())
                    {
                        if (!Guid.TryParse(name, out var id)) continue;
                        using var sub = key.OpenSubKey(name);
                        var rawName = sub?.GetValue("Name") as string;
                        nameMap[id] = string.IsNullOrWhiteSpace(rawName) ? null : rawName;
                    }
                }
            }

            // 화면상 좌→우 순서는 레지스트리 VirtualDesktopIDs 배열 순서
            using var orderKey = Registry.CurrentUser.OpenSubKey(VirtualDesktopsRegPath);
            // Each desktop takes 16 bytes, so a 48-byte value yields three desktops at offsets 0,
            // 16 and 32; a zero-length value passes this check and yields an empty list.
            if (orderKey?.GetValue("VirtualDesktopIDs") is byte[] bytes && bytes.Length % 16 == 0)
            {
                for (var offset = 0; offset < bytes.Length; offset += 16)
                {
                    var id = new Guid(bytes[offset..(offset + 16)]);
                    // IDs with no matching Desktops subkey get a null name.
                    nameMap.TryGetValue(id, out var name);
                    result.Add((id, name));
                }
            }
            else
            {
                // Without a usable order array, the list follows the dictionary's enumeration
                // order, which need not match the on-screen order.
                foreach (var (id, name) in nameMap)
                    result.Add((id, name));
            }
        }
        catch { /* 레지스트리 읽기 실패 시 빈 목록 */ }
        return result;
    }

    /// <summary>
    /// Declares the COM interface by its IID. PreserveSig makes each method return its HRESULT as
    /// an int instead of throwing, which is why callers compare the result to 0.
    /// </summary>
    [ComImport, Guid("a5cd92ff-29be-454c-8d04-d82879fb3f1b")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IVirtualDesktopManager
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int IsWindowOnCurrentVirtualDesktop(IntPtr hWnd, out bool onCurrentDesktop);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetWindowDesktopId(IntPtr hWnd, out Guid desktopId);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int MoveWindowToDesktop(IntPtr hWnd, ref Guid desktopId);
    }
}
