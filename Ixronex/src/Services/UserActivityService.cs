using System.Runtime.InteropServices;

namespace Ixronex.Services;

/// <summary>
/// 자동 탭 재시작처럼 사용자 입력·포커스를 중단시킬 수 있는 작업의 공용 게이트.
/// 데스크톱에서의 탭/분할/전환 조작은 사용자의 실제 작업이므로
/// 입력 시각만 바뀌는 것이 아니라 활동 세대(generation)도 바뀌어야 한다.
/// </summary>
public static class UserActivityService
{
    private const int DesktopActionSuppressionSeconds = 15;

    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO
    {
        public uint cbSize;
        /// <summary>GetTickCount가 반환하는 부팅 후 밀리초. 32비트 순환을 전제로 차이를 계산한다.</summary>
        public uint dwTime;
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO info);

    /// <summary>
    /// 마지막 입력 시각(GetTickCount 기준 밀리초)을 읽는다. 조회 실패 시 null.
    /// </summary>
    internal static uint? ReadLastInputTick()
    {
        var i = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        return GetLastInputInfo(ref i) ? i.dwTime : null;
    }
    private static long _desktopActionGeneration;
    private static volatile bool _isSessionLocked;

    // 데스크톱 액션(탭 조작·전환 등)은 활동 세대를 바꾸고, 중단 가능한
    // 자동 작업 판정에서는 액션 직후 수초를 사용자 작업 중으로 취급한다.
    public static void MarkDesktopAction(string reason)
    {
        _lastDesktopActionUtc = UtcNow;
        Interlocked.Increment(ref _desktopActionGeneration);
        LogService.Log("UserActivity", "데스크톱 액션 억제 시작: " + reason);
    }

    /// <summary>마지막 입력 이후 경과 시간(진단용).
    /// 입력 측정 불가 시 TimeSpan.Zero.</summary>
    public static TimeSpan LastInputAge => GetIdleAge(out _);

    public static long ActivityGeneration
    {
        get
        {
            var i = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
            var input = GetLastInputInfo(ref i) ? i.dwTime : unchecked((uint)Environment.TickCount);
            // The input tick fills the upper 32 bits, XORed with the action counter, so new input
            // or a desktop action changes the value. If input cannot be read, the current tick is
            // used, so the value changes on nearly every read.
            return ((long)input << 32) ^ Interlocked.Read(ref _desktopActionGeneration);
        }
    }

    public static bool IsSessionLocked => _isSessionLocked;

    public static void SetSessionLocked(bool value) => _isSessionLocked = value;

    /// <summary>
    /// 자동 CLI 시작/재개처럼 입력·포커스를 가로챌 수 있는 작업의 실행 가능 여부.
    /// 세션 잠금 중, 데스크톱 액션 직후, 입력 상태를 측정할 수 없을 때,
    /// 마지막 입력 후 <see cref="DisruptiveAutomaticIdleThreshold"/>가 지나지 않았을 때는 보류한다.
    /// </summary>
    public static bool CanRunDisruptiveAutomaticOperation(out string reason)
    {
        // Only this check looks at the session lock; IsUserBusy does not.
        if (_isSessionLocked)
        {
            reason = "session_locked";
            return false;
        }

        // _lastDesktopActionUtc starts at MinValue, so this passes until the first desktop action.
        var actionAge = UtcNow - _lastDesktopActionUtc;
        if (actionAge.TotalSeconds < DesktopActionSuppressionSeconds)
        {
            reason = $"desktop_action:{(int)actionAge.TotalSeconds}s";
            return false;
        }

        var input = GetIdleAge(out var known);
        if (!known)
        {
            // 화면 전역 입력을 측정할 수 없으면 자동 프롬프트가 현재 창으로 새지 않게 보류한다.
            reason = "input_state_unknown";
            return false;
        }

        // Input within the last 10 minutes holds back the operation. Seconds in the reason are
        // truncated.
        if (input < DisruptiveAutomaticIdleThreshold)
        {
            reason = $"user_input:{(int)input.TotalSeconds}s";
            return false;
        }

        reason = $"idle:{(int)input.TotalSeconds}s";
        return true;
    }

    public static bool IsUserBusy(out string reason)
    {
        var actionAge = UtcNow - _lastDesktopActionUtc;
        if (actionAge.TotalSeconds < DesktopActionSuppressionSeconds)
        {
            reason = $"desktop_action:{(int)actionAge.TotalSeconds}s";
            return true;
        }

        var input = GetIdleAge(out var known);
        if (!known)
        {
            // 입력 상태를 알 수 없으면 사용자 작업 중으로 간주한다.
            reason = "input_state_unknown";
            return true;
        }

        if (input < DisruptiveAutomaticIdleThreshold)
        {
            reason = $"user_input:{(int)input.TotalSeconds}s";
            return true;
        }

        reason = $"idle:{(int)input.TotalSeconds}s";
        return false;
    }

    private static DateTime _lastDesktopActionUtc = DateTime.MinValue;
    internal static readonly TimeSpan DisruptiveAutomaticIdleThreshold = TimeSpan.FromMinutes(10);

    internal static Func<TimeSpan>? IdleProviderForTests;
    internal static Func<DateTime>? ClockForTests;

    private static DateTime UtcNow => ClockForTests?.Invoke() ?? DateTime.UtcNow;

    private static TimeSpan GetIdleAge(out bool known)
    {
        // With a test idle provider, input state always counts as known.
        if (IdleProviderForTests is not null)
        {
            known = true;
            return IdleProviderForTests();
        }

        var i = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        if (!GetLastInputInfo(ref i))
        {
            known = false;
            return TimeSpan.Zero;
        }

        known = true;
        // Unchecked uint subtraction survives tick-count wraparound. With now at 5 and last input
        // at 0xFFFFFFFB, the age is 10 ms.
        return TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - i.dwTime));
    }
}
