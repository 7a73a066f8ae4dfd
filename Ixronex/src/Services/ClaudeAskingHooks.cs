using System.Text;
using System.Text.Json;

namespace Ixronex.Services;

/// <summary>
/// Claude Code hooks that tell when Claude in an Ixronex tab waits for an answer. The settings file
/// (passed to claude with --settings) runs a small PowerShell script: when Claude asks a question
/// (AskUserQuestion) or needs a permission, it writes {tabId}.asking into the tabs folder; when the
/// question is answered, a prompt is submitted or the turn ends, it deletes the file. The tab id
/// comes from IXRONEX_TAB_ID, which the tab's shell sets before starting claude.
/// </summary>
public static class ClaudeAskingHooks
{
    private static readonly string HooksDir = Path.Combine(ConfigService.AppDataPath, "hooks");
    private static readonly string SettingsPath = Path.Combine(HooksDir, "claude-asking-settings.json");
    private static readonly string ScriptPath = Path.Combine(HooksDir, "claude-asking-hook.ps1");
    private static readonly object s_lock = new();

    /// <summary>
    /// Writes the hook script and the settings file when their content differs from what is on
    /// disk, and returns the settings path. Returns "" when they cannot be written, so claude
    /// starts without the hooks.
    /// </summary>
    public static string EnsureSettingsFile()
    {
        lock (s_lock)
        {
            try
            {
                Directory.CreateDirectory(HooksDir);
                WriteIfChanged(ScriptPath, HookScript);
                WriteIfChanged(SettingsPath, BuildSettingsJson(ScriptPath));
                return SettingsPath;
            }
            catch (Exception ex)
            {
                LogService.Error("ClaudeAskingHooks.EnsureSettingsFile", ex);
                return "";
            }
        }
    }

    /// <summary>
    /// The claude arguments that load the settings, as a fragment appended inside the script's
    /// PowerShell array: ",'--settings','path'". Empty when there is no settings file.
    /// </summary>
    public static string PsArgs(string settingsPath)
    {
        if (string.IsNullOrEmpty(settingsPath)) return "";
        return $",'--settings','{settingsPath.Replace("'", "''")}'";
    }

    private static void WriteIfChanged(string path, string content)
    {
        if (File.Exists(path) && File.ReadAllText(path, Encoding.UTF8) == content) return;
        File.WriteAllText(path, content, new UTF8Encoding(false));
    }

    /// <summary>
    /// Claude runs hook commands through a shell (Git Bash on Windows), so the command calls
    /// powershell with a forward-slash path that both bash and cmd read unchanged.
    /// </summary>
    private static string BuildSettingsJson(string scriptPath)
    {
        var script = scriptPath.Replace('\\', '/');
        object Hook(string mode) => new
        {
            type = "command",
            command = $"powershell -NoProfile -ExecutionPolicy Bypass -File \"{script}\" {mode}",
            timeout = 10,
        };
        var settings = new
        {
            hooks = new Dictionary<string, object[]>
            {
                ["PreToolUse"] = [new { matcher = "AskUserQuestion", hooks = new[] { Hook("set") } }],
                ["Notification"] = [new { matcher = "permission_prompt", hooks = new[] { Hook("set") } }],
                ["PostToolUse"] = [new { matcher = "*", hooks = new[] { Hook("clear") } }],
                ["UserPromptSubmit"] = [new { hooks = new[] { Hook("clear") } }],
                ["Stop"] = [new { hooks = new[] { Hook("clear") } }],
            },
        };
        return JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Reads the hook's JSON from stdin. "set" writes {source, question, at} to the tab's .asking
    /// file; "clear" deletes it. Outside an Ixronex tab (no IXRONEX_TAB_ID) it does nothing.
    /// </summary>
    private const string HookScript = """
param([string]$mode)
$tid=$env:IXRONEX_TAB_ID
if([string]::IsNullOrEmpty($tid)){exit 0}
$f=Join-Path (Join-Path $env:TEMP 'ixronex-tabs') "$tid.asking"
if($mode -eq 'clear'){Remove-Item -LiteralPath $f -EA 0;exit 0}
$raw=[Console]::In.ReadToEnd()
$in=$null;try{$in=$raw|ConvertFrom-Json}catch{}
$src=if($in -and $in.hook_event_name){[string]$in.hook_event_name}else{'hook'}
$q=''
if($in -and $in.tool_input){
  if($in.tool_input.questions){$q=[string]@($in.tool_input.questions)[0].question}
  elseif($in.tool_input.question){$q=[string]$in.tool_input.question}
}
if(-not $q -and $in -and $in.message){$q=[string]$in.message}
[IO.Directory]::CreateDirectory((Split-Path $f))|Out-Null
[pscustomobject]@{source=$src;question=$q;at=(Get-Date).ToUniversalTime().ToString('O')}|ConvertTo-Json -Compress|Set-Content -LiteralPath $f -Encoding UTF8
exit 0
""";
}
