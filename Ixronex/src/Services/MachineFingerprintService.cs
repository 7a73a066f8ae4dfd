using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Ixronex.Services;

/// <summary>
/// HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid (OS 설치 시 생성된 값)와
/// 현재 사용자 SID 를 SHA256 해시한 머신 지문 (64자 소문자 hex).
/// 값을 읽지 못하면 빈 문자열을 돌려준다.
/// </summary>
public static class MachineFingerprintService
{
    private static string? _cached;
    private static readonly object _lock = new();

    public static string Get()
    {
        // Double-checked caching: after the first call the value is returned without locking, and
        // an empty failure result is also cached, so no retry happens in this process.
        if (_cached != null) return _cached;
        lock (_lock)
        {
            if (_cached != null) return _cached;
            _cached = Compute();
            return _cached;
        }
    }

    private static string Compute()
    {
        try
        {
            var machineGuid = ReadMachineGuid();
            var sid = ReadCurrentUserSid();
            if (string.IsNullOrEmpty(machineGuid) || string.IsNullOrEmpty(sid))
            {
                // 실패 사유는 원시값 대신 ok/(empty) 여부만 key=value 형태로 남긴다.
                LogService.Log("fingerprint", $"compute failed: machineGuid={(string.IsNullOrEmpty(machineGuid) ? "(empty)" : "ok")} sid={(string.IsNullOrEmpty(sid) ? "(empty)" : "ok")}");
                return "";
            }
            // Changing the separator or the order of the values changes every fingerprint.
            var combined = $"{machineGuid}:{sid}";
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(combined))).ToLowerInvariant();
            // 진단용: 해시 전체는 식별성 보호를 위해 남기지 않고 앞 8글자만 기록한다.
            LogService.Log("fingerprint", $"computed prefix={hash[..8]}");
            return hash;
        }
        catch (Exception ex)
        {
            LogService.Error("fingerprint.compute", ex);
            return "";
        }
    }

    private static string ReadMachineGuid()
    {
        // The 64-bit view is forced so a 32-bit process reads the real key instead of the
        // WOW6432Node copy.
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return key?.GetValue("MachineGuid") as string ?? "";
    }

    private static string ReadCurrentUserSid()
    {
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        return identity.User?.Value ?? "";
    }
}
