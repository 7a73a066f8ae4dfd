/*
 * Measures how long each operation on one WPF dispatcher runs and logs those taking at least
 * ThresholdMs, with a cap on log lines per minute. Start hooks OperationStarted to record a start
 * time per operation in Started. OperationCompleted and OperationAborted both go to OnCompleted,
 * which removes that entry and computes the elapsed time. Slow operations are named by reflecting
 * over DispatcherOperation's non-public fields, unwrapping await continuations. Gate guards the
 * map and the per-minute counters.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Threading;

namespace Ixronex.Services;

/// <summary>
/// UI 스레드 점유 진단. DispatcherHooks 로 모든 디스패치 메시지의 실행 시간을 재서
/// 임계치를 넘긴 것을 로그로 남긴다.
/// </summary>
public static class UiThreadHogMonitor
{
    /// <summary>
    /// Operations whose elapsed time is 150 ms or more are logged; one at 149 ms is skipped.
    /// </summary>
    public const int ThresholdMs = 150;

    // 로그 폭주로 진단이 묻히지 않도록 분당 기록 건수에 상한을 둔다.
    private const int MaxLogsPerMinute = 30;
    private static readonly object Gate = new();
    /// <summary>
    /// Reference equality keys each operation object by identity, giving one entry per in-flight
    /// operation whatever its Equals does; entries leave the map on completion or abort.
    /// </summary>
    private static readonly Dictionary<DispatcherOperation, long> Started = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// One monotonic clock, started when the class is initialized; start times and the rate window
    /// are both milliseconds read from it.
    /// </summary>
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    /// <summary>
    /// Start of the current one-minute rate window; it begins at 0, the moment the clock started.
    /// </summary>
    private static long _minuteStartMs;
    private static int _loggedThisMinute;
    private static int _suppressedThisMinute;
    private static bool _started;

    /// <summary>await 가 만든 연속 델리게이트를 풀어 실제 호출 지점을 설명한다.
    /// 대상이 비동기 상태 머신을 감싼 제네릭 타입이면 상태 머신 타입 이름을 돌려준다.</summary>
    internal static string DescribeContinuation(Delegate continuation)
    {
        // A null target means a static method, so the declaring type and method name are used
        // directly.
        var target = continuation.Target;
        if (target == null)
            return continuation.Method.DeclaringType?.FullName + "." + continuation.Method.Name;

        var stateType = target.GetType();
        if (stateType.IsGenericType)
        {
            // When the target is a generic wrapper, the first type argument implementing
            // IAsyncStateMachine names the awaiting async method better than the wrapper does.
            foreach (var arg in stateType.GetGenericArguments())
            {
                if (typeof(IAsyncStateMachine).IsAssignableFrom(arg))
                    return arg.FullName ?? arg.Name;
            }
        }
        return stateType.FullName + "." + continuation.Method.Name;
    }

    /// <summary>
    /// Looked up once; if no such field exists this is null, and DescribeOperation returns "?".
    /// </summary>
    private static readonly FieldInfo? MethodField = typeof(DispatcherOperation)
        .GetField("_method", BindingFlags.Instance | BindingFlags.NonPublic);

    private static readonly FieldInfo? ArgsField = typeof(DispatcherOperation)
        .GetField("_args", BindingFlags.Instance | BindingFlags.NonPublic);

    public static void Start(Dispatcher dispatcher)
    {
        lock (Gate)
        {
            // Only the first call hooks a dispatcher; later calls return here, even with a
            // different dispatcher.
            if (_started) return;
            _started = true;
        }

        dispatcher.Hooks.OperationStarted += OnStarted;
        dispatcher.Hooks.OperationCompleted += OnCompleted;
        // Aborted operations also go to OnCompleted, so their start entries are removed from
        // Started.
        dispatcher.Hooks.OperationAborted += OnCompleted;
    }

    private static void OnStarted(object? sender, DispatcherHookEventArgs e)
    {
        if (e.Operation == null) return;
        lock (Gate)
        {
            Started[e.Operation] = Clock.ElapsedMilliseconds;
        }
    }

    private static void OnCompleted(object? sender, DispatcherHookEventArgs e)
    {
        if (e.Operation == null) return;

        long elapsedMs;
        lock (Gate)
        {
            // An operation with no recorded start, such as one already running before Start, is
            // ignored.
            if (!Started.Remove(e.Operation, out var startTicks)) return;
            elapsedMs = Clock.ElapsedMilliseconds - startTicks;
        }

        if (elapsedMs < ThresholdMs) return;

        // Described outside the lock so that reflection doesn't hold Gate.
        var describe = DescribeOperation(e.Operation);

        lock (Gate)
        {
            var now = Clock.ElapsedMilliseconds;
            // The window rolls over on the first slow operation after 60 s, and the skipped count
            // is reported then. Example: 35 slow operations in one minute log 30 and suppress 5;
            // the next one after the minute writes the summary for those 5 and starts a fresh
            // window.
            if (now - _minuteStartMs >= 60_000)
            {
                if (_suppressedThisMinute > 0)
                    LogService.Log("UiHog", $"(지난 1분간 {_suppressedThisMinute}건 생략)");
                _minuteStartMs = now;
                _loggedThisMinute = 0;
                _suppressedThisMinute = 0;
            }
            if (_loggedThisMinute >= MaxLogsPerMinute)
            {
                _suppressedThisMinute++;
                return;
            }
            _loggedThisMinute++;
        }

        // Written outside the lock; the slot was already reserved by the counter increment.
        LogService.Log("UiHog", $"{elapsedMs}ms priority={e.Operation.Priority} {describe}");
    }

    private static string DescribeOperation(DispatcherOperation op)
    {
        try
        {
            // _method holds the delegate the operation invokes; if it isn't a delegate, or reading
            // it throws, the result is "?".
            if (MethodField?.GetValue(op) is Delegate method)
            {
                var info = method.Method;
                var declaring = info.DeclaringType?.FullName ?? "?";
                // await 래퍼: 진짜 데이터는 _args 의 연속 델리게이트에 있다
                if (declaring.Contains("AwaitTaskContinuation", System.StringComparison.Ordinal)
                    && ArgsField?.GetValue(op) is Delegate continuation)
                {
                    return "await→" + DescribeContinuation(continuation);
                }
                return declaring + "." + info.Name;
            }
        }
        catch
        {
            // 리플렉션 실패는 진단용 부가정보라 조용히 무시
        }
        return "?";
    }
}
