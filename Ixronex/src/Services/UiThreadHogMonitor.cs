/*
 * Times every dispatcher operation on the UI thread and logs the ones that run ThresholdMs or
 * longer, naming the delegate they ran. Start subscribes to the dispatcher hooks once. OnStarted
 * records a start time for each operation in Started; OnCompleted, which also handles aborts,
 * removes that entry, computes the elapsed time and, at or over the threshold, describes the
 * operation by reading DispatcherOperation's private fields through reflection. All shared state
 * is guarded by Gate, and logging is capped per one-minute window, with a count of the skipped
 * entries.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Threading;

namespace Ixronex.Services;

/// <summary>
/// UI 스레드 막힘의 원인 규명용 상시 계측.
/// 디스패처 훅으로 작업별 실행 시간을 재서 범인 클래스/메서드를 로그로 남긴다.
/// 정상적인 짧은 작업은 건드리지 않고 임계(<see cref="ThresholdMs"/>)를 넘긴 것만 기록한다.
/// </summary>
public static class UiThreadHogMonitor
{
    public const int ThresholdMs = 150;

    /// <summary>폭주 방지 — 1분 안에 기록한 건수가 이 값에 도달하면 이후는 생략 카운트만 남긴다.</summary>
    // hang 진단 계측인데 자체가 폭주로 용량을 다시 갉아먹으면 안 됨.
    private const int MaxLogsPerMinute = 30;
    /// <summary>
    /// The start of the current logging window in Clock milliseconds; it begins at zero, so the
    /// first window starts when the stopwatch does.
    /// </summary>
    private static long _minuteStartMs;
    private static int _loggedThisMinute;
    private static int _suppressedThisMinute;

    private static readonly object Gate = new();
    /// <summary>
    /// Keys are compared by reference, so each completion matches only its own operation's start
    /// time.
    /// </summary>
    private static readonly Dictionary<DispatcherOperation, long> Started =
        new(ReferenceEqualityComparer.Instance);
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    /// <summary>
    /// Null when the private field is absent; DescribeOperation then returns "?".
    /// </summary>
    private static readonly FieldInfo? MethodField = typeof(DispatcherOperation)
        .GetField("_method", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo? ArgsField = typeof(DispatcherOperation)
        .GetField("_args", BindingFlags.Instance | BindingFlags.NonPublic);
    private static bool _started;

    public static void Start(Dispatcher dispatcher)
    {
        lock (Gate)
        {
            // Later calls return here, so only the first dispatcher passed in gets hooked.
            if (_started) return;
            _started = true;
        }

        dispatcher.Hooks.OperationStarted += OnStarted;
        dispatcher.Hooks.OperationCompleted += OnCompleted;
        // Aborted operations use the same handler, so their entries are removed and Started does
        // not grow.
        dispatcher.Hooks.OperationAborted += OnCompleted;
    }

    private static void OnStarted(object? sender, DispatcherHookEventArgs e)
    {
        if (e.Operation is null) return;
        lock (Gate) Started[e.Operation] = Clock.ElapsedMilliseconds;
    }

    private static void OnCompleted(object? sender, DispatcherHookEventArgs e)
    {
        if (e.Operation is null) return;
        long elapsed;
        lock (Gate)
        {
            // A completion with no recorded start, such as an operation already running before
            // Start, is ignored.
            if (!Started.Remove(e.Operation, out var start)) return;
            elapsed = Clock.ElapsedMilliseconds - start;
        }

        if (elapsed < ThresholdMs) return;

        // 리플렉션 조회는 락 밖에서 하고, 폭주 카운터 갱신만 짧게 락을 잡는다.
        var target = DescribeOperation(e.Operation);
        lock (Gate)
        {
            var now = Clock.ElapsedMilliseconds;
            // After 60,000 ms the skipped count is logged and the counters reset. With 35 slow
            // operations in one minute, 30 are logged and "5건 생략" is written when the next slow
            // operation arrives after that minute.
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

        LogService.Log("UiHog", $"{elapsed}ms priority={e.Operation.Priority} {target}");
    }

    private static string DescribeOperation(DispatcherOperation op)
    {
        try
        {
            if (MethodField?.GetValue(op) is Delegate d)
            {
                MethodInfo m = d.Method;
                var type = m.DeclaringType?.FullName ?? "?";
                // await 연속 작업이면 _args에 든 대리자에서 상태머신 타입을 꺼낸다.
                if (type.Contains("AwaitTaskContinuation", StringComparison.Ordinal) &&
                    ArgsField?.GetValue(op) is Delegate staging)
                    return "await→" + DescribeContinuation(staging);
                // Gives the declaring type's full name followed by the method name.
                return type + "." + m.Name;
            }
        }
        catch
        {
        }

        return "?";
    }

    /// <summary>
    /// For a static delegate, returns the declaring type and method. For a generic target, returns
    /// the first generic argument that implements IAsyncStateMachine, which names the async method.
    /// Otherwise, returns the target type and method.
    /// </summary>
    internal static string DescribeContinuation(Delegate continuation)
    {
        var target = continuation.Target;
        if (target is null)
            return continuation.Method.DeclaringType?.FullName + "." + continuation.Method.Name;
        var t = target.GetType();
        if (t.IsGenericType)
            foreach (var arg in t.GetGenericArguments())
                if (typeof(IAsyncStateMachine).IsAssignableFrom(arg))
                    return arg.FullName ?? arg.Name;
        return t.FullName + "." + continuation.Method.Name;
    }
}
