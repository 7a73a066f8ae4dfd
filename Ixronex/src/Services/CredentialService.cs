/*
 * Stores two named secrets, each a username plus a secret string, in the Windows Credential
 * Manager through advapi32 calls, or elsewhere in one file per entry under
 * ConfigService.AppDataPath. The public methods pass a fixed target name to WriteCredential,
 * ReadCredential or DeleteCredential, which choose the backend with OperatingSystem.IsWindows.
 * Secrets are stored as UTF-8 bytes, and reads report a missing entry as (null, null).
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Ixronex.Services;

/// <summary>
/// Stores sensitive Ixronex data (GitIxronex device key + session) in the Windows Credential Manager,
/// protected by the OS credential store — no third-party crypto.
///
/// Two entries: a persistent device key, and a session token used for normal API calls.
/// </summary>
public static class CredentialService
{
    /// <summary>
    /// Target names in the Credential Manager; the file fallback turns ':' into '-' to build its
    /// file names.
    /// </summary>
    private const string DeviceKeyTarget = "GitIxronex:DeviceKey";
    private const string SessionTarget = "GitIxronex:AccessSession";

    // ---------- Win32 CredentialManager interop (no extra NuGet) ----------
    private const int CRED_TYPE_GENERIC = 1;
    /// <summary>
    /// The credential persists across logon sessions on this computer for the same user.
    /// </summary>
    private const int CRED_PERSIST_LOCAL_MACHINE = 2;

    /// <summary>
    /// Field order and types mirror the Win32 CREDENTIALW structure, which sequential marshalling
    /// depends on; LastWritten holds the FILETIME as a single 64-bit value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public uint Flags;
        public int Type;
        public string TargetName;
        public string Comment;
        public long LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public int Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string TargetAlias;
        public string UserName;
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredWrite(ref CREDENTIAL credential, uint flags);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredRead(string target, int type, int flags, out IntPtr credential);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern void CredFree(IntPtr credential);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredDelete(string target, int type, int flags);

    // ---------- Public API ----------

    public static void SaveDeviceKey(string username, string deviceKey) =>
        WriteCredential(DeviceKeyTarget, username, deviceKey);

    public static (string? username, string? key) LoadDeviceKey() =>
        ReadCredential(DeviceKeyTarget);

    public static void DeleteDeviceKey() => DeleteCredential(DeviceKeyTarget);

    public static void SaveSession(string username, string sessionToken) =>
        WriteCredential(SessionTarget, username, sessionToken);

    public static (string? username, string? sessionToken) LoadSession() =>
        ReadCredential(SessionTarget);

    public static void DeleteSession() => DeleteCredential(SessionTarget);

    /// <summary>
    /// The secret's UTF-8 bytes are copied into an unmanaged buffer for CredWrite, and that buffer
    /// is freed in the finally block even when the write fails; a failure throws with the Win32
    /// error code.
    /// </summary>
    private static void WriteCredential(string target, string username, string secret)
    {
        if (!OperatingSystem.IsWindows()) { WriteCredentialFile(target, username, secret); return; }
        var blob = Encoding.UTF8.GetBytes(secret);
        var credential = new CREDENTIAL
        {
            Type = CRED_TYPE_GENERIC,
            TargetName = target,
            UserName = username,
            CredentialBlobSize = (uint)blob.Length,
            CredentialBlob = Marshal.AllocHGlobal(blob.Length),
            Persist = CRED_PERSIST_LOCAL_MACHINE
        };
        try
        {
            Marshal.Copy(blob, 0, credential.CredentialBlob, blob.Length);
            if (!CredWrite(ref credential, 0))
                throw new InvalidOperationException(
                    $"CredWrite failed: {Marshal.GetLastWin32Error()}");
        }
        finally
        {
            Marshal.FreeHGlobal(credential.CredentialBlob);
        }
    }

    private static (string? username, string? secret) ReadCredential(string target)
    {
        if (!OperatingSystem.IsWindows()) return ReadCredentialFile(target);
        // Any CredRead failure, a missing entry included, is reported as (null, null).
        if (!CredRead(target, CRED_TYPE_GENERIC, 0, out var ptr))
            return (null, null);
        try
        {
            var credential = Marshal.PtrToStructure<CREDENTIAL>(ptr);
            // A zero-length blob yields a null secret, so an empty saved secret reads back as
            // null, as in the file fallback.
            var secret = credential.CredentialBlobSize > 0
                ? Marshal.PtrToStringUTF8(credential.CredentialBlob, (int)credential.CredentialBlobSize)
                : null;
            return (credential.UserName, secret);
        }
        finally
        {
            // Releases the buffer CredRead allocated, after its strings have been copied into
            // managed memory.
            CredFree(ptr);
        }
    }

    private static void DeleteCredential(string target)
    {
        if (!OperatingSystem.IsWindows()) { File.Delete(CredentialFile(target)); return; }
        CredDelete(target, CRED_TYPE_GENERIC, 0);
    }

    // ---------- Elsewhere than Windows (no Credential Manager, e.g. test runs on Linux) ----------

    /// <summary>One entry as a file in the config folder, e.g. GitIxronex-DeviceKey.cred.</summary>
    private static string CredentialFile(string target) =>
        Path.Combine(ConfigService.AppDataPath, target.Replace(':', '-') + ".cred");

    /// <summary>Writes the username and the secret on two lines; only the owner may read the file.</summary>
    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    private static void WriteCredentialFile(string target, string username, string secret)
    {
        Directory.CreateDirectory(ConfigService.AppDataPath);
        // FileMode.Create truncates an existing file; the owner-only Unix permissions apply only
        // when the file is newly created.
        using var file = new FileStream(CredentialFile(target), new FileStreamOptions
        {
            Mode = FileMode.Create,
            Access = FileAccess.Write,
            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
        });
        file.Write(Encoding.UTF8.GetBytes(username + "\n" + secret));
    }

    /// <summary>The same answers as the Credential Manager read: (null, null) when missing, a null secret when empty.</summary>
    private static (string? username, string? secret) ReadCredentialFile(string target)
    {
        var path = CredentialFile(target);
        if (!File.Exists(path)) return (null, null);
        var text = File.ReadAllText(path, Encoding.UTF8);
        // Splits at the first newline only, so the secret may itself contain newlines:
        // "alice\ntok" gives ("alice", "tok"), while "alice\n" and "alice" both give ("alice",
        // null).
        var newline = text.IndexOf('\n');
        var secret = newline < 0 ? "" : text[(newline + 1)..];
        return (newline < 0 ? text : text[..newline], secret.Length > 0 ? secret : null);
    }
}
