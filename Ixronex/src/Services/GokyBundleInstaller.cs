using System.Linq;

namespace Ixronex.Services
{
    /// <summary>
    /// 번들된 goky(CLI)를 사용자 디렉터리에 풀고 사용자 PATH에 올려 명령창·에이전트에서 곧바로 쓰게 한다.
    /// 버전은 goky.exe 자신에게 묻는다.
    /// </summary>
    public static class GokyBundleInstaller
    {
        /// <summary>goky.exe가 사는 곳. LOCALAPPDATA라 사용자 소유 — 관리자 권한 없이 쓸 수 있다.</summary>
        public static string InstallDir =>
            System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                "GitIxronex", "bin");

        /// <summary>앱 시작 시 1회.</summary>
        public static void InstallOnStartup()
        {
            // The bundle is looked up next to the running app, so a build without goky.exe beside
            // it skips both the install and the PATH update.
            var bundled = System.IO.Path.Combine(System.AppContext.BaseDirectory, "goky.exe");
            // 번들이 없으면 하지 않는다.
            if (!System.IO.File.Exists(bundled)) return;

            var dir = InstallDir;
            var installed = System.IO.Path.Combine(dir, "goky.exe");

            // Installed version is only read when the file exists; a null iVer with an existing
            // file means the version could not be read, which ShouldReplace treats as a reason to
            // replace.
            string bVer = ReadVersion(bundled), iVer = System.IO.File.Exists(installed) ? ReadVersion(installed) : null;
            if (ShouldReplace(bVer, iVer, System.IO.File.Exists(installed)))
            {
                System.IO.Directory.CreateDirectory(dir);
                // 같은 디렉터리에 임시 이름으로 복사한 뒤 move로 교체한다 — 같은 볼륨 안의 이름 바꾸기다.
                var tmp = installed + ".ixronex-copy";
                // Copying to a temp name first means a failed copy never leaves a half-written
                // goky.exe under the installed name.
                System.IO.File.Copy(bundled, tmp, overwrite: true);
                // Move with overwrite fails with IOException while the installed exe is running;
                // that case is caught, and other exceptions are not.
                try { System.IO.File.Move(tmp, installed, overwrite: true); }
                catch (System.IO.IOException ex)
                {
                    // 교체 실패(사용 중)는 임시 파일을 지우고 다음 시작으로 미룬다
                    try { System.IO.File.Delete(tmp); } catch { }
                    LogService.Log(LogTag, "설치 보류 — 사용 중: " + ex.Message);
                    return;
                }
                LogService.Log(LogTag, $"설치 {(iVer ?? "(없음)")} → {bVer} ({installed})");
            }

            // PATH is checked on every startup, even when no copy happened, so a user who removed
            // the entry gets it back.
            if (EnsureOnUserPath(dir))
                LogService.Log(LogTag, "사용자 PATH에 추가: " + dir);
        }

        /// <summary>exe 자신에게 묻는 버전. 못 묻으면 null.</summary>
        private static string ReadVersion(string exe)
        {
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo(exe, "version")
                {
                    UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true,
                };
                using var p = System.Diagnostics.Process.Start(psi);
                if (p is null) return null;
                // Output is read to the end before waiting; waiting first could block if the child
                // fills the redirected pipe.
                var output = p.StandardOutput.ReadToEnd();
                // After five seconds the child is killed and the version counts as unreadable, so
                // a hung exe cannot stall startup indefinitely.
                if (!p.WaitForExit(5000)) { try { p.Kill(); } catch { } return null; }
                return ParseVersionOutput(output);
            }
            catch (System.Exception ex)
            {
                LogService.Log(LogTag, $"버전 확인 실패 {exe}: {ex.Message}");
                return null;
            }
        }

        /// <summary>'goky v2026.10.1.5 ...'의 2번째 토큰이 버전. 첫 토큰이 goky가 아니면 null.</summary>
        public static string ParseVersionOutput(string output)
        {
            var t = output.Trim().Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
            // Example: "goky v2026.10.1.5 x64" gives "v2026.10.1.5"; empty output or a first token
            // other than goky gives null.
            return t.Length >= 2 && t[0] == "goky" ? t[1] : null;
        }

        /// <summary>
        /// 설치본이 없거나 번들 버전이 더 높을 때 교체한다. 번들 버전을 못 읽으면 교체하지 않고, 설치본 버전을 못 읽으면 교체한다.
        /// </summary>
        public static bool ShouldReplace(string bundled, string installed, bool installedExists)
        {
            if (!installedExists) return true;
            var b = NumericPart(bundled);
            // An unreadable bundled version never overwrites an existing install, since there is
            // nothing to compare.
            if (b is null) return false;
            var i = NumericPart(installed);
            return i is null || b > i;
        }

        /// <summary>'+'·'-' 접미를 뗀 숫자 부분. 못 읽으면 null.</summary>
        private static System.Version NumericPart(string v)
        {
            if (string.IsNullOrWhiteSpace(v)) return null;
            // Only the part before the first '+' or '-' is parsed: "2026.10.1+abc" compares as
            // 2026.10.1. A leading 'v' is dropped first, so "v2026.10.1" also compares as 2026.10.1.
            return System.Version.TryParse(v.Trim().TrimStart('v', 'V').Split(new[] { '+', '-' })[0], out var parsed) ? parsed : null;
        }

        /// <summary>사용자 환경 변수에. 이미 들어 있으면 쓰지 않는다. 기존 값의 종류(REG_EXPAND_SZ 등)를 보존한다.</summary>
        private static bool EnsureOnUserPath(string dir)
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Environment", writable: true);
            if (key is null) return false;

            const Microsoft.Win32.RegistryValueOptions raw =
                Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames;
            // The raw, unexpanded value is read so that %VAR% entries are written back unchanged.
            var current = key.GetValue("Path", "", raw) as string ?? "";
            if (PathContains(current, dir)) return false;

            // 개인 PATH가 아직 없으면 REG_EXPAND_SZ로 만든다
            var kind = key.GetValueNames().Contains("Path", System.StringComparer.OrdinalIgnoreCase)
                ? key.GetValueKind("Path") : Microsoft.Win32.RegistryValueKind.ExpandString;
            key.SetValue("Path", AppendPath(current, dir), kind);
            BroadcastEnvironmentChange();
            return true;
        }

        /// <summary>% 변수 펼침 후 디렉터리 단위로 일치하는지(접두가 아니라) 본다.</summary>
        public static bool PathContains(string pathValue, string dir)
        {
            var want = dir.TrimEnd('\\');
            // Each entry is expanded and stripped of a trailing backslash, so
            // "%LOCALAPPDATA%\GitIxronex\bin\" matches InstallDir, while "...\bin2" does not.
            return pathValue.Split(';', System.StringSplitOptions.RemoveEmptyEntries)
                .Select(p => System.Environment.ExpandEnvironmentVariables(p.Trim()).TrimEnd('\\'))
                .Any(p => string.Equals(p, want, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Trailing semicolons are dropped before appending: "a;b;" plus "c" gives "a;b;c", never
        /// "a;b;;c".
        /// </summary>
        public static string AppendPath(string pathValue, string dir) =>
            string.IsNullOrWhiteSpace(pathValue) ? dir : pathValue.TrimEnd(';') + ";" + dir;

        /// <summary>WM_SETTINGCHANGE를 모든 창에 보낸다 — 이미 실행 중인 명령창은 고치지 못하지만, 새로 여는 창은 바뀐 PATH를 본다.</summary>
        private static void BroadcastEnvironmentChange() =>
            SendMessageTimeout((System.IntPtr)0xffff, 0x001A, System.IntPtr.Zero,
                "Environment", 0x0002, 3000, out _);

        /// <summary>
        /// 0xffff is HWND_BROADCAST, 0x001A is WM_SETTINGCHANGE and 0x0002 is SMTO_ABORTIFHUNG, so
        /// a hung window cannot block past the 3000 ms timeout.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode,
            SetLastError = true)]
        private static extern System.IntPtr SendMessageTimeout(
            System.IntPtr hWnd, int msg, System.IntPtr wParam, string lParam, int flags,
            int timeout, out System.IntPtr result);

        private const string LogTag = "Goky";
    }
}
