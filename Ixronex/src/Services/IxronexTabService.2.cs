/*
 * Keeps an in-memory registry of terminal tabs and builds the PowerShell startup scripts that make
 * each tab report itself through files in a shared temp folder. For claude tabs, those scripts
 * also answer control requests on a per-tab named pipe. The scripts write [tabId].json metadata
 * plus .pid, .process, .gen, .resume, .session or .title files as they run, and the C# side reads
 * those files and talks to the pipe with one JSON line per connection. CreateTab registers a tab
 * before its shell exists, and RefreshPsPids later copies the shell pid from its .json.
 * RecoverAsync rebuilds the registry from the folder by probing each saved tab, hiding tabs that
 * fail until ShouldDeleteOnFailure allows their files to be deleted.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Ixronex.Helpers;

namespace Ixronex.Services;

/// <summary>
/// ixronex 터미널 탭 레지스트리. 각 탭은 [tabId].json + named pipe + root powershell 소유의 claude 로 구성.
///
/// 탭별 named pipe (ixronex-{tabId}) 로 탭을 제어한다.
///
/// 제어 프로토콜 (NDJSON 한 줄): {"op":"ping"} {"op":"status"} {"op":"restart"} {"op":"resume"} {"op":"title"}
/// restart = claude kill → root 가 재실행. resume = claude kill → root 가 같은 세션으로 재실행.
/// </summary>
public class IxronexTabService
{
    // 안전망: 연속 5회 확인 실패 + 마지막 확인 15분 초과
    // 둘 다 만족할 때만 파일을 지운다. 그 외는 .json 을 보존하고 메모리에서만 숨김 처리(복구 기회 유지).
    private const int DeleteSuspectThreshold = 5;
    /// <summary>
    /// Empty until SetInstanceId is called.
    /// </summary>
    public string InstanceId { get; private set; } = "";
    /// <summary>
    /// Directory where tab files live; the PowerShell templates build the same folder name under
    /// $env:TEMP, and RecoverAsync and RefreshPsPids read the .json files found here.
    /// </summary>
    public static readonly string TabsDir = Path.Combine(Path.GetTempPath(), "ixronex-tabs");

    /// <summary>
    /// Keyed by tab id; entries are records that are replaced whole through the indexer or a
    /// with-expression, not changed in place.
    /// </summary>
    private readonly ConcurrentDictionary<string, IxronexTab> _tabs = new();
    /// <summary>
    /// Camel-case options used both to send requests and to read .json metadata and pipe replies,
    /// so keys such as psPid and suspectCount map onto the PascalCase properties.
    /// </summary>
    private static readonly JsonSerializerOptions Jso = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    /// <summary>
    /// Used only by WriteRecoveredMeta, which writes compact camel-case JSON, the same shape the
    /// scripts produce with ConvertTo-Json -Compress.
    /// </summary>
    private static readonly JsonSerializerOptions JsoWrite = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = false };
    /// <summary>
    /// Second half of the delete rule: a tab last confirmed less than this long ago is kept
    /// whatever its suspect count.
    /// </summary>
    private static readonly TimeSpan DeleteStaleAge = TimeSpan.FromMinutes(15);

    public void SetInstanceId(string instanceId) => InstanceId = instanceId;

    /// <summary>
    /// Read-only view over the live dictionary, so it reflects later adds and removals.
    /// </summary>
    public IReadOnlyDictionary<string, IxronexTab> Tabs => _tabs;

    /// <summary>
    /// Registers the id in memory only; no file or pipe exists until a script built for this id
    /// runs in the new shell.
    /// </summary>
    public string CreateTab(string repoKey)
    {
        // Eight hex characters of a GUID form the id, giving 32 bits. The id also names the pipe
        // ixronex-{id} and every file in TabsDir, so it must stay free of path and pipe-name
        // separators.
        var tabId = Guid.NewGuid().ToString("N")[..8];
        // PsPid starts at 0, meaning unknown; RefreshPsPids fills it once the tab's script has
        // written its .json.
        _tabs[tabId] = new IxronexTab(tabId, repoKey, 0, DateTime.Now);
        return tabId;
    }

    /// <summary>
    /// Same call as SendToTabAsync; RecoverAsync uses it with a shorter 1500 ms timeout.
    /// </summary>
    public Task<IxronexRpcResponse?> SendAsync(string tabId, string op, int timeoutMs = 2000) => SendToTabAsync(tabId, op, timeoutMs);

    /// <summary>
    /// Sends one op as a single NDJSON line to pipe ixronex-{tabId} and returns the parsed reply,
    /// or null when anything fails: no pipe, timeout, broken connection or unparsable JSON all end
    /// in the catch.
    /// </summary>
    public static async Task<IxronexRpcResponse?> SendToTabAsync(string tabId, string op, int timeoutMs = 2000)
    {
        try
        {
            // One token bounds the whole exchange, so connect, write and read together must finish
            // within timeoutMs; with the default 2000 ms a slow connect leaves less time for the
            // reply.
            using var cts = new CancellationTokenSource(timeoutMs);
            using var pipe = new NamedPipeClientStream(".", "ixronex-" + tabId, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(cts.Token);
            // Produces {"op":"ping"} and the like; the trailing newline is needed because the pipe
            // server reads the request with ReadLine.
            var req = JsonSerializer.Serialize(new { op }, Jso) + "\n";
            var bytes = Encoding.UTF8.GetBytes(req);
            await pipe.WriteAsync(bytes, cts.Token);
            await pipe.FlushAsync(cts.Token);
            var buf = new byte[4096];
            // A single read is taken as the whole reply: the server writes one compact line and
            // then disposes its end, and only what arrives in this read, up to 4096 bytes, is
            // parsed.
            var read = await pipe.ReadAsync(buf, cts.Token);
            var line = Encoding.UTF8.GetString(buf, 0, read).Trim();
            // An empty or whitespace-only reply, as when the server closed without writing, yields
            // null instead of a deserialization error.
            return string.IsNullOrEmpty(line) ? null : JsonSerializer.Deserialize<IxronexRpcResponse>(line, Jso);
        }
        catch { return null; }
    }

    public async Task RecoverAsync()
    {
        if (!Directory.Exists(TabsDir)) return;
        // Snapshot taken once before the loop; each tab's PsPid is checked against it, so a shell
        // started after this point counts as not running for this pass.
        var processMap = Win32Api.BuildProcessMap();
        foreach (var file in Directory.GetFiles(TabsDir, "*.json"))
        {
            // Each file is handled in its own try, so one unreadable or locked file does not stop
            // the scan.
            try
            {
                var m = JsonSerializer.Deserialize<IxronexTabMeta>(await File.ReadAllTextAsync(file), Jso);
                // A file that deserializes to null, such as the literal null, is deleted at once;
                // files that throw while parsing are left on disk because the catch skips them.
                if (m is null) { File.Delete(file); continue; }
                // The tab id comes from the file name, not the JSON, since the scripts name each
                // file after their tab id.
                var tabId = Path.GetFileNameWithoutExtension(file);
                // A PsPid of 0 or less means the shell pid was never recorded, so only the ping
                // can prove such a tab alive.
                var psPidAlive = m.PsPid > 0 && processMap.ContainsKey(m.PsPid);

                // 단일 ping 1500ms timeout — 부하 스파이크에서 생존 탭을 숨김 으로 오판하지 않도록
                var pong = await SendAsync(tabId, "ping", 1500);
                // Both flags must be true; an ok reply without pong does not count.
                var alive = pong?.Ok == true && pong.Pong == true;

                // Either proof is enough, so a tab whose shell runs but whose pipe is not
                // listening is kept; the claude templates start their pipe server only after the
                // first launch, and the script template starts none.
                if (alive || psPidAlive)
                {
                    // An unparsable or missing CreatedAt falls back to the current UTC time.
                    _tabs[tabId] = new IxronexTab(tabId, m.Repo, m.PsPid, DateTime.TryParse(m.CreatedAt, out var c) ? c : DateTime.UtcNow);
                    // The counter is reset and LastConfirmedUtc stamped only when the ping
                    // answered and the count was above 0; a tab kept by its pid alone keeps its
                    // count, and a tab already at 0 is not rewritten.
                    if (alive && m.SuspectCount > 0) WriteRecoveredMeta(file, m, confirmed: true);
                    continue;
                }

                // 양쪽 다 실패 — 연속 확인 누적. 임계 초과 + 마지막 확인이 오래됐을 때만 파일 삭제
                if (ShouldDeleteOnFailure(m))
                {
                    // Only the .json and its .process companion are deleted here; other tab files
                    // with the same prefix stay.
                    File.Delete(file);
                    var procFile = Path.Combine(TabsDir, Path.GetFileNameWithoutExtension(file) + ".process");
                    if (File.Exists(procFile)) File.Delete(procFile);
                    // Also drops any entry added by CreateTab or an earlier pass, so the dead tab
                    // is no longer listed.
                    _tabs.TryRemove(tabId, out _);
                }
                else
                {
                    // Below the threshold or still within DeleteStaleAge, the counter goes up by
                    // one and the file stays for a later pass.
                    WriteRecoveredMeta(file, m, confirmed: false);
                    // Hidden in memory even though the file is kept, so a later pass that finds
                    // the tab alive adds it back.
                    _tabs.TryRemove(tabId, out _);
                }
            }
            catch { }
        }
    }

    public void RefreshPsPids()
    {
        if (!Directory.Exists(TabsDir)) return;
        foreach (var file in Directory.GetFiles(TabsDir, "*.json"))
        {
            try
            {
                var tabId = Path.GetFileNameWithoutExtension(file);
                // Only tabs already in the registry with an unknown pid (0) are looked at; tabs
                // known only from files, and tabs that already have a pid, are skipped.
                if (!_tabs.TryGetValue(tabId, out var tab) || tab.PsPid > 0) continue;
                var m = JsonSerializer.Deserialize<IxronexTabMeta>(File.ReadAllText(file), Jso);
                // The record is replaced by a copy carrying the pid; a .json without a positive
                // psPid, or one that throws while read, leaves the tab unchanged until a later
                // call.
                if (m?.PsPid > 0) _tabs[tabId] = tab with { PsPid = m.PsPid };
            }
            catch { }
        }
    }

    // 프로세스 트리 순회: 셸 하위 프로세스를 BFS 로 탐색해 툴 프로세스 찾기
    internal const string PidWatcherToolSearch = @"
      $q=[Collections.Generic.Queue[int]]::new();$seen=[Collections.Generic.HashSet[int]]::new()
      $q.Enqueue([int]$shellPid);$null=$seen.Add([int]$shellPid);$tool=$null;$visits=0
      while($q.Count -gt 0 -and $null -eq $tool){
        $visits++
        if($visits -gt $all.Count+1){Set-Content ""$d\$t.watcher-error"" ""$((Get-Date).ToUniversalTime().ToString('O')) bfs-visit-cap visits=$visits procs=$($all.Count)"" -EA 0;break}
        $parent=$q.Dequeue()
        if(-not $parents.ContainsKey($parent)){continue}
        foreach($child in $parents[$parent]){
          if($null -eq $child){continue}
          $cpid=[int]$child.ProcessId
          if($cpid -le 4 -or -not $seen.Add($cpid)){continue}
          $name=[IO.Path]::GetFileNameWithoutExtension([string]$child.Name)
          if($name -in @('codex','claude','celldev','cell')){$tool=$child;break}
          $q.Enqueue($cpid)
        }
      }";

    /// <summary>스크립트용 cleanup — 탭 파일 Remove-Item 만 한다.</summary>
    public const string ScriptCleanup = @"
Remove-Item ""$_dir\$_tid.*"" -EA 0
";

    // 스크립트(배치/커맨드) 탭 초기화 스크립트 — 종료 cleanup 없음. kind 가 agent 면 백그라운드
    // pid-watcher 가 탭 제목과 툴 프로세스를 기록한다.
    private const string ScriptInitTemplate = @"$_tid='__TAB_ID__';$_repo='__REPO__';$_iid='__INSTANCE_ID__';$_cat='__CREATED_AT__'
$_dir=""$env:TEMP\ixronex-tabs""
$env:IXRONEX_TAB_ID=$_tid;$env:IXRONEX_REPO=$_repo;$env:IXRONEX_INSTANCE_ID=$_iid
$env:FORCE_COLOR='3'  # claude 를 Start-Process -NoNewWindow 로 띄우면 TTY 감지가 끊겨 색이 사라짐 → Ink/chalk 에 truecolor 강제
[IO.Directory]::CreateDirectory($_dir)|Out-Null
$_tit=[Console]::Title
$_shellStart=(Get-Process -Id $PID).StartTime.ToUniversalTime().ToString('O')
$_wtPid=(Get-CimInstance Win32_Process -Filter ""ProcessId=$PID"").ParentProcessId
[pscustomobject]@{v=3;kind='__KIND__';role='plan';repo=$_repo;scriptName='__SCRIPT_NAME__';psPid=$PID;tabTitle=$_tit;createdAt=$_cat;shellReadyAt=(Get-Date -Format O);shellStartedAt=$_shellStart;windowsTerminalPid=$_wtPid;instanceId=$_iid}|ConvertTo-Json -Compress|Set-Content ""$_dir\$_tid.json"" -Encoding UTF8
if('__KIND__' -eq 'agent'){
  $_ixronexPidWatcher=[powershell]::Create()
  $null=$_ixronexPidWatcher.AddScript({
    param($t,$d,$shellPid,$shellStart,$wtPid)
    $lastTool=0;$lastTtl='';$lastTtlAt=[DateTime]::MinValue
    while($null -ne (Get-Process -Id $shellPid -EA 0)){
      $ttl=[Console]::Title
      if($ttl -ne $lastTtl -or ((Get-Date)-$lastTtlAt).TotalSeconds -ge 5){
        [pscustomobject]@{terminalId=$t;title=$ttl;at=(Get-Date).ToUniversalTime().ToString('O')}|ConvertTo-Json -Compress|Set-Content ""$d\$t.title"" -Encoding UTF8
        $lastTtl=$ttl;$lastTtlAt=Get-Date
      }
      $all=@(Get-CimInstance Win32_Process -EA 0)
      $parents=@{};foreach($p in $all){if(-not $parents.ContainsKey([int]$p.ParentProcessId)){$parents[[int]$p.ParentProcessId]=@()};$parents[[int]$p.ParentProcessId]+=$p}
" + PidWatcherToolSearch + @"
      if($null -ne $tool){
        if([int]$tool.ProcessId -ne $lastTool){
          $tp=Get-Process -Id ([int]$tool.ProcessId) -EA 0
          if($null -ne $tp){
            [pscustomobject]@{terminalId=$t;shellPid=$shellPid;shellStartedAt=$shellStart;toolPid=$tp.Id;toolStartedAt=$tp.StartTime.ToUniversalTime().ToString('O');windowsTerminalPid=$wtPid}|ConvertTo-Json -Compress|Set-Content ""$d\$t.process"" -Encoding UTF8
            Set-Content ""$d\$t.pid"" $tp.Id
            $lastTool=$tp.Id
          }
        }
      }
      elseif($lastTool -gt 0){
        Remove-Item ""$d\$t.pid"" -EA 0
        $lastTool=0
      }
      Start-Sleep -Milliseconds 1500
    }
  }).AddArgument($_tid).AddArgument($_dir).AddArgument($PID).AddArgument($_shellStart).AddArgument([int]$_wtPid)
  $_ixronexPidWatcherAsync=$_ixronexPidWatcher.BeginInvoke()
}
";

    /// <summary>새 session-id 로 새 대화 시작(resume 요청 시 직전 session-id 로 재개). __EXTRA_ARGS__ = ",'--chrome'" (브라우저 ON) or "" (OFF).</summary>
    private const string PsInitTemplate = @"
$_tid='__TAB_ID__';$_repo='__REPO__';$_iid='__INSTANCE_ID__';$_cat='__CREATED_AT__'
$_dir=""$env:TEMP\ixronex-tabs""
$env:IXRONEX_TAB_ID=$_tid;$env:IXRONEX_REPO=$_repo;$env:IXRONEX_INSTANCE_ID=$_iid
$env:FORCE_COLOR='3'  # claude 를 Start-Process -NoNewWindow 로 띄우면 TTY 감지가 끊겨 색이 사라짐 → Ink/chalk 에 truecolor 강제
[IO.Directory]::CreateDirectory($_dir)|Out-Null
$_tit=[Console]::Title
$_shellStart=(Get-Process -Id $PID).StartTime.ToUniversalTime().ToString('O')
$_wtPid=(Get-CimInstance Win32_Process -Filter ""ProcessId=$PID"").ParentProcessId
[pscustomobject]@{v=3;kind='claude';role='plan';repo=$_repo;psPid=$PID;tabTitle=$_tit;createdAt=$_cat;shellReadyAt=(Get-Date -Format O);shellStartedAt=$_shellStart;windowsTerminalPid=$_wtPid;instanceId=$_iid}|ConvertTo-Json -Compress|Set-Content ""$_dir\$_tid.json"" -Encoding UTF8

$_pw=[powershell]::Create()
$null=$_pw.AddScript({
param($t,$d)
$u=[Security.Principal.WindowsIdentity]::GetCurrent().User
$ac=[IO.Pipes.PipeAccessRule]::new($u,'FullControl','Allow')
while($true){
  $sec=[IO.Pipes.PipeSecurity]::new();$sec.AddAccessRule($ac)
  $p=[IO.Pipes.NamedPipeServerStream]::new(""ixronex-$t"",'InOut',1,'Byte','None',4096,4096,$sec)
  try{
    $p.WaitForConnection()
    $req=[IO.StreamReader]::new($p).ReadLine()|ConvertFrom-Json
    $op=$req.op
    $pf=""$d\$t.pid"";$gf=""$d\$t.gen""
    $r=if($op -eq 'ping'){@{ok=$true;pong=$true}}
    elseif($op -eq 'status'){
      $alive=$false
      if(Test-Path $pf){$cp=[int](Get-Content $pf -EA 0);$alive=$null -ne (Get-Process -Id $cp -EA 0)}
      @{ok=$true;status=if($alive){'running'}else{'idle'}}
    }elseif($op -eq 'restart'){
      $g=if(Test-Path $gf){[int](Get-Content $gf -EA 0)}else{0};Set-Content $gf ($g+1)
      if(Test-Path $pf){$cp=[int](Get-Content $pf -EA 0);Stop-Process -Id $cp -Force -EA 0}
      @{ok=$true}
    }elseif($op -eq 'resume'){
      Set-Content ""$d\$t.resume"" ""1""
      $g=if(Test-Path $gf){[int](Get-Content $gf -EA 0)}else{0};Set-Content $gf ($g+1)
      if(Test-Path $pf){$cp=[int](Get-Content $pf -EA 0);Stop-Process -Id $cp -Force -EA 0}
      @{ok=$true}
    }elseif($op -eq 'title'){@{ok=$true;title=[Console]::Title}}
    else{@{ok=$false;error=""unknown:$op""}}
    $w=[IO.StreamWriter]::new($p);$w.AutoFlush=$true
    $w.WriteLine(($r|ConvertTo-Json -Compress))
  }catch{}finally{$p.Dispose()}
}
}).AddArgument($_tid).AddArgument($_dir)

$_pf=""$_dir\$_tid.pid"";$_gf=""$_dir\$_tid.gen"";$_rf=""$_dir\$_tid.resume"";$_sf=""$_dir\$_tid.session"";$_g=0;$_rpcStarted=$false;$_first=$true
while($true){
  $_a=@('--dangerously-skip-permissions'__EXTRA_ARGS__)
  if($_first){$_sid=[guid]::NewGuid().ToString();Set-Content $_sf $_sid;$_a+=@('--session-id',$_sid)}
  elseif(Test-Path $_rf){Remove-Item $_rf -EA 0;$_a+=@('--resume',$_sid)}
  else{$_sid=[guid]::NewGuid().ToString();Set-Content $_sf $_sid;$_a+=@('--session-id',$_sid)}
  $_first=$false
  $cp=Start-Process 'claude' -ArgumentList $_a -PassThru -NoNewWindow
  Set-Content $_pf $cp.Id
  [pscustomobject]@{terminalId=$_tid;shellPid=$PID;shellStartedAt=$_shellStart;toolPid=$cp.Id;toolStartedAt=$cp.StartTime.ToUniversalTime().ToString('O');windowsTerminalPid=[int]$_wtPid}|ConvertTo-Json -Compress|Set-Content ""$_dir\$_tid.process"" -Encoding UTF8
  if(-not $_rpcStarted){$null=$_pw.BeginInvoke();$_rpcStarted=$true}
  $cp.WaitForExit()
  Remove-Item $_pf -EA 0
  $ng=if(Test-Path $_gf){[int](Get-Content $_gf -EA 0)}else{0}
  if($ng -gt $_g){$_g=$ng;continue}
  break
}
Remove-Item ""$_dir\$_tid.*"" -EA 0
";

    /// <summary>Remote Control ON: claude 를 `--remote-control` 로 실행하고 --debug-file 로 tab.debug 로그를 남긴다.
    /// sessionName 이 있으면 인자로 넘긴다. 첫 실행 이후 재실행은 -c 로 대화를 이어간다.</summary>
    private const string RcPsInitTemplate = @"
$_tid='__TAB_ID__';$_repo='__REPO__';$_iid='__INSTANCE_ID__';$_cat='__CREATED_AT__'
$_dir=""$env:TEMP\ixronex-tabs""
$env:IXRONEX_TAB_ID=$_tid;$env:IXRONEX_REPO=$_repo;$env:IXRONEX_INSTANCE_ID=$_iid
$env:FORCE_COLOR='3'  # claude 를 Start-Process -NoNewWindow 로 띄우면 TTY 감지가 끊겨 색이 사라짐 → Ink/chalk 에 truecolor 강제
[IO.Directory]::CreateDirectory($_dir)|Out-Null
$_tit=[Console]::Title
$_shellStart=(Get-Process -Id $PID).StartTime.ToUniversalTime().ToString('O')
$_wtPid=(Get-CimInstance Win32_Process -Filter ""ProcessId=$PID"").ParentProcessId
[pscustomobject]@{v=3;kind='claude';role='plan';repo=$_repo;psPid=$PID;tabTitle=$_tit;createdAt=$_cat;shellReadyAt=(Get-Date -Format O);shellStartedAt=$_shellStart;windowsTerminalPid=$_wtPid;instanceId=$_iid}|ConvertTo-Json -Compress|Set-Content ""$_dir\$_tid.json"" -Encoding UTF8

$_pw=[powershell]::Create()
$null=$_pw.AddScript({
param($t,$d)
$u=[Security.Principal.WindowsIdentity]::GetCurrent().User
$ac=[IO.Pipes.PipeAccessRule]::new($u,'FullControl','Allow')
while($true){
  $sec=[IO.Pipes.PipeSecurity]::new();$sec.AddAccessRule($ac)
  $p=[IO.Pipes.NamedPipeServerStream]::new(""ixronex-$t"",'InOut',1,'Byte','None',4096,4096,$sec)
  try{
    $p.WaitForConnection()
    $req=[IO.StreamReader]::new($p).ReadLine()|ConvertFrom-Json
    $op=$req.op
    $pf=""$d\$t.pid"";$gf=""$d\$t.gen""
    $r=if($op -eq 'ping'){@{ok=$true;pong=$true}}
    elseif($op -eq 'status'){
      $alive=$false
      if(Test-Path $pf){$cp=[int](Get-Content $pf -EA 0);$alive=$null -ne (Get-Process -Id $cp -EA 0)}
      @{ok=$true;status=if($alive){'running'}else{'idle'}}
    }elseif($op -eq 'restart'){
      $g=if(Test-Path $gf){[int](Get-Content $gf -EA 0)}else{0};Set-Content $gf ($g+1)
      if(Test-Path $pf){$cp=[int](Get-Content $pf -EA 0);Stop-Process -Id $cp -Force -EA 0}
      @{ok=$true}
    }elseif($op -eq 'resume'){
      Set-Content ""$d\$t.resume"" ""1""
      $g=if(Test-Path $gf){[int](Get-Content $gf -EA 0)}else{0};Set-Content $gf ($g+1)
      if(Test-Path $pf){$cp=[int](Get-Content $pf -EA 0);Stop-Process -Id $cp -Force -EA 0}
      @{ok=$true}
    }elseif($op -eq 'title'){@{ok=$true;title=[Console]::Title}}
    else{@{ok=$false;error=""unknown:$op""}}
    $w=[IO.StreamWriter]::new($p);$w.AutoFlush=$true
    $w.WriteLine(($r|ConvertTo-Json -Compress))
  }catch{}finally{$p.Dispose()}
}
}).AddArgument($_tid).AddArgument($_dir)

$_pf=""$_dir\$_tid.pid"";$_gf=""$_dir\$_tid.gen"";$_rf=""$_dir\$_tid.resume"";$_df=""$_dir\$_tid.debug"";$_g=0;$_rpcStarted=$false;$_first=$true
while($true){
  $_a=@('--dangerously-skip-permissions','--remote-control','--debug-file',$_df)
  if('__RC_NAME__'.Length -gt 0){$_a+=@('__RC_NAME__')}
  if(-not $_first){$_a+=@('-c')}
  if(Test-Path $_rf){Remove-Item $_rf -EA 0}
  $_first=$false
  $cp=Start-Process 'claude' -ArgumentList $_a -PassThru -NoNewWindow
  Set-Content $_pf $cp.Id
  [pscustomobject]@{terminalId=$_tid;shellPid=$PID;shellStartedAt=$_shellStart;toolPid=$cp.Id;toolStartedAt=$cp.StartTime.ToUniversalTime().ToString('O');windowsTerminalPid=[int]$_wtPid}|ConvertTo-Json -Compress|Set-Content ""$_dir\$_tid.process"" -Encoding UTF8
  if(-not $_rpcStarted){$null=$_pw.BeginInvoke();$_rpcStarted=$true}
  $cp.WaitForExit()
  Remove-Item $_pf -EA 0
  $ng=if(Test-Path $_gf){[int](Get-Content $_gf -EA 0)}else{0}
  if($ng -gt $_g){$_g=$ng;continue}
  break
}
Remove-Item ""$_dir\$_tid.*"" -EA 0
";

    /// <summary>
    /// Fills PsInitTemplate, the claude tab script. It writes the .json and starts claude in a
    /// loop. The first launch gets a fresh --session-id saved to .session; later launches use
    /// --resume with the previous id when a .resume marker exists, and a fresh id otherwise. Each
    /// launch writes .pid and .process, and the first one also starts the pipe server. When claude
    /// exits, the script removes .pid and compares the .gen counter with its last seen value.
    /// </summary>
    public static string BuildScript(string tabId, string repoKey, string instanceId = "", string createdAt = "", bool chrome = false)
    {
        // Values land inside single-quoted PowerShell strings, where a quote is written twice, so
        // a repo a'b becomes 'a''b'; tabId and createdAt go in as they are.
        var escapedRepo = repoKey.Replace("'", "''");
        var escapedInstanceId = instanceId.Replace("'", "''");
        // An empty createdAt becomes the current UTC time in round-trip "O" format.
        var cat = string.IsNullOrEmpty(createdAt) ? DateTime.UtcNow.ToString("O") : createdAt;
        // restart and resume over the pipe raise .gen and kill the pid in .pid. Example: with no
        // .gen file the count is 0, a restart writes 1, and the exit sees 1 > 0 and relaunches.
        // Without a raise, the loop ends and every file of the tab is removed. __EXTRA_ARGS__
        // follows the first element of an array literal, hence the leading comma in ",'--chrome'".
        return PsInitTemplate
            .Replace("__TAB_ID__", tabId)
            .Replace("__REPO__", escapedRepo)
            .Replace("__INSTANCE_ID__", escapedInstanceId)
            .Replace("__CREATED_AT__", cat)
            .Replace("__EXTRA_ARGS__", chrome ? ",'--chrome'" : "");
    }

    /// <summary>
    /// Fills RcPsInitTemplate: the same metadata and pipe server as the claude script, but every
    /// launch adds --remote-control and --debug-file pointing at [tabId].debug, plus the session
    /// name when it is non-empty, and every launch after the first adds -c. The .resume marker is
    /// only deleted here, so restart and resume both relaunch with -c. A higher .gen relaunches;
    /// anything else ends the loop and removes the tab's files.
    /// </summary>
    public static string BuildRemoteControlScript(string tabId, string repoKey, string instanceId, string createdAt, string sessionName)
    {
        var escapedRepo = repoKey.Replace("'", "''");
        var escapedInstanceId = instanceId.Replace("'", "''");
        // A null session name becomes empty, which the script's Length check treats as no name
        // argument.
        var escapedName = (sessionName ?? "").Replace("'", "''");
        var cat = string.IsNullOrEmpty(createdAt) ? DateTime.UtcNow.ToString("O") : createdAt;
        return RcPsInitTemplate
            .Replace("__TAB_ID__", tabId)
            .Replace("__REPO__", escapedRepo)
            .Replace("__INSTANCE_ID__", escapedInstanceId)
            .Replace("__CREATED_AT__", cat)
            .Replace("__RC_NAME__", escapedName);
    }

    /// <summary>
    /// Fills ScriptInitTemplate for script tabs: it sets the same environment variables and writes
    /// the .json with kind and scriptName, but runs no claude loop or pipe server and removes
    /// nothing on exit. When kind is agent it starts a background runspace that runs while the
    /// shell process exists. Every 1.5 s it rewrites .title when the console title changed or 5 s
    /// have passed. It writes .process and .pid when a new tool pid is found, and deletes .pid once
    /// the tool is gone.
    /// </summary>
    public static string BuildScriptInit(string tabId, string repoKey, string instanceId = "", string createdAt = "", string kind = "script", string scriptName = "")
    {
        var escapedRepo = repoKey.Replace("'", "''");
        var escapedInstanceId = instanceId.Replace("'", "''");
        // The script compares kind with 'agent', so only that value turns on the pid watcher; any
        // other kind only changes the kind field in the .json.
        var escapedKind = kind.Replace("'", "''");
        var escapedScriptName = scriptName.Replace("'", "''");
        var cat = string.IsNullOrEmpty(createdAt) ? DateTime.UtcNow.ToString("O") : createdAt;
        // The watcher's tree walk, PidWatcherToolSearch, is breadth-first from the shell pid. It
        // skips pids 4 and below and any pid already seen, and stops at the first child named
        // codex, claude, celldev or cell. After more dequeues than the process count plus one, it
        // writes a .watcher-error file and gives up for that round.
        return ScriptInitTemplate
            .Replace("__TAB_ID__", tabId)
            .Replace("__REPO__", escapedRepo)
            .Replace("__INSTANCE_ID__", escapedInstanceId)
            .Replace("__CREATED_AT__", cat)
            .Replace("__KIND__", escapedKind)
            .Replace("__SCRIPT_NAME__", escapedScriptName);
    }


    /// <summary>생존 확인 결과를 메타에 기록 — 확인되면 실패 카운트 리셋, 실패면 누적.</summary>
    internal static void WriteRecoveredMeta(string filePath, IxronexTabMeta m, bool confirmed)
    {
        try
        {
            // Confirmed sets the count to 0 and LastConfirmedUtc to now in "O" format; a failure
            // adds one and leaves the timestamp, which keeps the last time the tab answered.
            var updated = confirmed
                ? m with { SuspectCount = 0, LastConfirmedUtc = DateTime.UtcNow.ToString("O") }
                : m with { SuspectCount = m.SuspectCount + 1 };
            File.WriteAllText(filePath, JsonSerializer.Serialize(updated, JsoWrite));
        }
        catch { /* 메타 기록 실패는 치명적이지 않음 */ }
    }

    /// <summary>
    /// Judges the count already stored, before this failure is added. Starting at 0, failed passes
    /// write 1 through 5, so the sixth consecutive failed pass is the first that can delete.
    /// </summary>
    internal static bool ShouldDeleteOnFailure(IxronexTabMeta m)
    {
        if (m.SuspectCount < DeleteSuspectThreshold) return false;
        // RoundtripKind keeps the UTC kind of the "O" string, so subtracting it from UtcNow
        // compares the same clock. With count 5 and last confirmed 10 minutes ago, 10 < 15 keeps
        // the file; at 20 minutes it is deleted.
        if (!string.IsNullOrEmpty(m.LastConfirmedUtc) && DateTime.TryParse(m.LastConfirmedUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out var last)
            && DateTime.UtcNow - last < DeleteStaleAge)
            return false;
        // A missing or unparsable LastConfirmedUtc counts as stale, so a tab never confirmed since
        // being suspected is deleted once the count is reached.
        return true;
    }

}
