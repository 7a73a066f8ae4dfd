using System.Linq;

namespace Ixronex.Services
{
    /// <summary>
    /// Oky가 Claude Code 세션 안에서 뜬 채 상속된 CLAUDE_* 마커 정리 — Windows 셸은 CLAUDECODE·PSModulePath도 상속한다.
    /// </summary>
    public static class InheritedClaudeSessionEnv
    {
        public static bool IsSessionMarker(string name) =>
            name.Equals("CLAUDECODE", System.StringComparison.OrdinalIgnoreCase) ||
            name.Equals("CLAUDE_PID", System.StringComparison.OrdinalIgnoreCase) ||
            name.StartsWith("CLAUDE_CODE_", System.StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// 지울 마커 선별 — 순수 함수.
        /// userConfigured(사용자·시스템 환경 변수 이름)에 있는 마커는 건드리지 않고 남겨 사용자 구성 존중.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<string> SelectToRemove(
            System.Collections.Generic.IEnumerable<string> processNames,
            System.Collections.Generic.ISet<string> userConfigured) =>
            processNames
                .Where(n => IsSessionMarker(n) && !userConfigured.Contains(n))
                .ToList();

        /// <summary>
        /// 현재 프로세스 환경에서 상속된 세션 마커를 제거하고 지운 이름 목록을 돌려준다.
        /// 사용자·시스템 환경 변수에 같은 이름으로 둔 마커는 남긴다.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<string> Scrub()
        {
            // 값은 보지 않고 이름만 모은다
            var configured = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (System.EnvironmentVariableTarget target in new[]
                     {
                         System.EnvironmentVariableTarget.User,
                         System.EnvironmentVariableTarget.Machine,
                     })
            {
                try
                {
                    // Only key names are collected; a marker that the user or machine also defines
                    // survives the scrub.
                    foreach (System.Collections.DictionaryEntry entry in System.Environment.GetEnvironmentVariables(target))
                        configured.Add((string)entry.Key);
                }
                catch
                {
                    // no-op: access error
                }
            }

            // Keys are copied to a list first, because the removal loop changes the same
            // environment.
            var removed = SelectToRemove(
                System.Environment.GetEnvironmentVariables().Keys
                    .Cast<string>().ToList(), configured);
            foreach (var name in removed)
                System.Environment.SetEnvironmentVariable(name, null);
            return removed;
        }

        /// <summary>
        /// PowerShell 7 모듈 경로 조각인가 — Windows PowerShell 경로는 제외하고, 대소문자는 무시한다.
        /// </summary>
        public static bool IsPowerShellCoreModulePath(string path)
        {
            // Forward slashes are normalised so "C:/Program Files/PowerShell/7/Modules" is
            // recognised.
            var p = path.Trim().Replace('/', '\\');
            if (p.Length == 0)
                return false;
            // This check must come first, since "\WindowsPowerShell\" paths would otherwise fail
            // only by luck of the next test.
            if (p.Contains("\\WindowsPowerShell\\", System.StringComparison.OrdinalIgnoreCase))
                return false;
            return p.Contains("\\PowerShell\\", System.StringComparison.OrdinalIgnoreCase) ||
                   p.Contains("\\microsoft.powershell_", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 상속된 <c>PSModulePath</c>에 PowerShell 7 조각이 있으면 사용자·시스템 값을 이어 돌려준다(둘 다 비면 null). changed는 바꿨는지. 조각이 없으면 current 그대로.
        /// </summary>
        public static string? SelectPsModulePath(
            string? current,
            string? user,
            string? machine,
            out bool changed)
        {
            // Null current is never changed; one PowerShell 7 segment is enough to discard the
            // whole inherited value.
            changed = current is not null &&
                      current.Split(';').Any(IsPowerShellCoreModulePath);
            if (!changed)
                return current;
            var fromRegistry = string.Join(
                ";",
                new[] { user, machine }.Where(v => !string.IsNullOrWhiteSpace(v)));
            // Setting null removes PSModulePath from the process, which happens when both registry
            // values are empty.
            return fromRegistry.Length > 0 ? fromRegistry : null;
        }

        /// <summary>
        /// 상속된 PowerShell 7 모듈 경로를 프로세스 수준에서 보정한다. 변경이 있었는지 돌려준다.
        /// </summary>
        public static bool ScrubPsModulePath()
        {
            var updated = SelectPsModulePath(
                System.Environment.GetEnvironmentVariable("PSModulePath"),
                SafeGet(System.EnvironmentVariableTarget.User),
                SafeGet(System.EnvironmentVariableTarget.Machine),
                out var changed);
            if (changed)
                System.Environment.SetEnvironmentVariable("PSModulePath", updated);
            return changed;

            static string? SafeGet(System.EnvironmentVariableTarget t)
            {
                try
                {
                    return System.Environment.GetEnvironmentVariable("PSModulePath", t);
                }
                catch
                {
                    return null;
                }
            }
        }
    }
}
