/*
 * Tracks terminal tabs, each known by a short id, whose PowerShell sessions record their state as
 * files in a shared temp folder and answer commands over a per-tab named pipe. The script builders
 * fill placeholders in PowerShell templates, and the launched shell writes <id>.json metadata plus
 * .pid, .gen, .process and other files beside it. RecoverAsync rebuilds the in-memory tab map from
 * those json files by pinging each pipe and checking each shell pid, and deletes files only after
 * a tab has failed several recoveries in a row. SendToTabAsync is the client half of the pipe
 * protocol: one JSON line with an op goes out, and one JSON line comes back. RefreshPsPids fills
 * in shell pids for tabs created before their script had written its metadata.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Ixronex.Helpers;

namespace Ixronex.Services;

/// <summary>
/// An instance holds the tab map and instance id, while the script builders, the pipe client and
/// the suspect-count helpers are static and need no instance.
/// </summary>
public class IxronexTabService
{
    /// <summary>
    /// This must be the same folder the scripts build from $env:TEMP\ixronex-tabs, or recovery and
    /// cleanup will not find each other's files.
    /// </summary>
    public static readonly string TabsDir = Path.Combine(Path.GetTempPath(), "ixronex-tabs");

    /// <summary>
    /// Keyed by tab id, which is also the file-name stem and the pipe-name suffix; CreateTab and
    /// RecoverAsync add entries, RecoverAsync removes them, and RefreshPsPids replaces them.
    /// </summary>
    private readonly ConcurrentDictionary<string, IxronexTab> _tabs = new();

    /// <summary>
    /// Camel case maps JSON fields the scripts write, such as psPid and createdAt, onto the
    /// metadata properties, and maps ok/pong/status in pipe replies.
    /// </summary>
    private static readonly JsonSerializerOptions Jso = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Rewrites of the metadata file stay on one line, like the scripts' ConvertTo-Json -Compress
    /// output.
    /// </summary>
    private static readonly JsonSerializerOptions JsoWrite = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };

    /// <summary>
    /// Even past the suspect threshold, a tab whose pipe answered within this window is kept.
    /// </summary>
    private static readonly TimeSpan DeleteStaleAge = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Appended to both tool templates, so it runs only after the launch loop breaks; it removes
    /// every file named &lt;tabId&gt;.&lt;anything&gt;, such as .json, .pid, .gen, .process and
    /// .session, but keeps .launch files.
    /// </summary>
    public const string ScriptCleanup = "\nforeach($_ixronexCleanupFile in (Get-ChildItem -LiteralPath $_dir -Filter \"$_tid.*\" -File -EA 0)){\n  if($_ixronexCleanupFile.Extension -ne '.launch'){Remove-Item -LiteralPath $_ixronexCleanupFile.FullName -EA 0}\n}\n";

    /// <summary>
    /// Number of consecutive failed recoveries before a tab's files can be deleted.
    /// </summary>
    private const int DeleteSuspectThreshold = 5;

    /// <summary>
    /// The metadata is a record, so `with` builds a changed copy that replaces the whole file.
    /// Write errors are swallowed, which leaves the old count in place for the next recovery.
    /// </summary>
    internal static void PersistSuspectCount(string filePath, IxronexTabMeta m, bool confirmed)
    {
        try
        {
            // The round-trip "O" format lets ShouldDelete parse the time back as UTC with
            // RoundtripKind.
            var next = confirmed
                ? m with { SuspectCount = 0, LastConfirmedUtc = DateTime.UtcNow.ToString("O") }
                : m with { SuspectCount = m.SuspectCount + 1 };
            File.WriteAllText(filePath, JsonSerializer.Serialize(next, JsoWrite));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Example: SuspectCount 4 gives false. SuspectCount 5 confirmed 10 minutes ago gives false.
    /// SuspectCount 5 confirmed 20 minutes ago, never confirmed, or with an unparseable time gives
    /// true.
    /// </summary>
    internal static bool ShouldDelete(IxronexTabMeta m)
    {
        if (m.SuspectCount < DeleteSuspectThreshold) return false;
        if (!string.IsNullOrEmpty(m.LastConfirmedUtc))
        {
            if (DateTime.TryParse(m.LastConfirmedUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out var last)
                && DateTime.UtcNow - last < DeleteStaleAge)
                return false;
        }
        return true;
    }

    /// <summary>
    /// The script builders take the instance id as a parameter instead of reading this property.
    /// </summary>
    public void SetInstanceId(string instanceId) => InstanceId = instanceId;

    public string InstanceId { get; private set; } = "";

    public IReadOnlyDictionary<string, IxronexTab> Tabs => _tabs;

    /// <summary>
    /// Idempotent per id: asking again with the same id and the same repo (case-insensitive)
    /// returns the id and keeps the existing tab. Asking with a repo that differs throws. A new tab
    /// starts with PsPid 0 until RefreshPsPids or RecoverAsync supplies the shell pid.
    /// </summary>
    public string CreateTab(string repoKey, string? requestedTabId = null)
    {
        if (requestedTabId != null && !TerminalSlotStore.IsValidId(requestedTabId))
            throw new ArgumentException("잘못된 자리 ID입니다.", nameof(requestedTabId));

        // Format "N" gives 32 hex digits without hyphens, of which the first 8 become the id.
        var tabId = requestedTabId ?? Guid.NewGuid().ToString("N")[..8];
        // When the id already exists, GetOrAdd returns the existing tab unchanged, creation time
        // included, so the repo check below compares against the earlier registration.
        var tab = _tabs.GetOrAdd(tabId, id => new IxronexTab(id, repoKey, 0, DateTime.Now));
        if (!tab.RepoKey.Equals(repoKey, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("같은 자리 ID가 다른 레포에 연결되어 있습니다.");
        return tabId;
    }

    public Task<IxronexRpcResponse?> SendAsync(string tabId, string op, int timeoutMs = 2000)
        => SendToTabAsync(tabId, op, timeoutMs);

    /// <summary>
    /// Returns null when the connection times out, no server listens, the reply is empty, or
    /// anything throws. One token bounds connect, write and read together, so timeoutMs is the
    /// total budget. The name "ixronex-" + tabId matches the server's "ixronex-$t".
    /// </summary>
    public static async Task<IxronexRpcResponse?> SendToTabAsync(string tabId, string op, int timeoutMs = 2000)
    {
        try
        {
            using var cts = new CancellationTokenSource(timeoutMs);
            await using var pipe = new NamedPipeClientStream(".", "ixronex-" + tabId, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(cts.Token);

            // The trailing newline is required because the server reads the request with ReadLine;
            // a ping goes out as {"op":"ping"}.
            var req = JsonSerializer.Serialize(new { op }, Jso) + "\n";
            var reqBytes = Encoding.UTF8.GetBytes(req);
            await pipe.WriteAsync(reqBytes, cts.Token);
            await pipe.FlushAsync(cts.Token);

            byte[] buf = new byte[4096];
            // The reply is taken from a single read. The server writes one compact JSON line with
            // AutoFlush and then disposes its end.
            int read = await pipe.ReadAsync(buf, cts.Token);
            string raw = Encoding.UTF8.GetString(buf, 0, read).Trim();
            // Trim strips the line ending that the server's WriteLine adds.
            return string.IsNullOrEmpty(raw) ? null : JsonSerializer.Deserialize<IxronexRpcResponse>(raw, Jso);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A tab counts as alive if its pipe answers ping with ok and pong, or if its recorded shell
    /// pid is in the process map. A dead tab's suspect count rises on each recovery. From count 0,
    /// five failed recoveries raise it to 5, and the sixth deletes the files if the last
    /// confirmation is over 15 minutes old. Files that fail to parse are left in place by the
    /// catch.
    /// </summary>
    public async Task RecoverAsync()
    {
        // Without the folder, no script has written metadata, so there is nothing to recover.
        if (!Directory.Exists(TabsDir)) return;
        // Built once for the whole pass and looked up by pid for each file.
        var processMap = Win32Api.BuildProcessMap();
        foreach (var file in Directory.GetFiles(TabsDir, "*.json"))
        {
            try
            {
                var json = await File.ReadAllTextAsync(file);
                var meta = JsonSerializer.Deserialize<IxronexTabMeta>(json, Jso);
                // A file holding the JSON literal null deserializes to null and is removed right
                // away.
                if (meta == null)
                {
                    File.Delete(file);
                    continue;
                }

                // Scripts name the file "$_dir\$_tid.json", so the file-name stem is the tab id
                // and the pipe suffix.
                var tabId = Path.GetFileNameWithoutExtension(file);
                var psPidAlive = meta.PsPid > 0 && processMap.ContainsKey(meta.PsPid);
                // Pings run one after another, each waiting up to 1500 ms, so a folder with many
                // dead tabs lengthens recovery.
                var ping = await SendAsync(tabId, "ping", 1500);
                var pipeAlive = ping?.Ok == true && ping.Pong == true;

                if (pipeAlive || psPidAlive)
                {
                    // This line overwrites any entry CreateTab made for the same id, so recovered
                    // metadata wins. A CreatedAt that does not parse falls back to the current UTC
                    // time.
                    _tabs[tabId] = new IxronexTab(tabId, meta.Repo, meta.PsPid,
                        DateTime.TryParse(meta.CreatedAt, out var created) ? created : DateTime.UtcNow);
                    // Only a pipe answer resets the count. A live pid alone keeps the tab without
                    // raising or clearing its count.
                    if (pipeAlive && meta.SuspectCount > 0)
                        PersistSuspectCount(file, meta, true);
                    continue;
                }

                // Only the .json and .process files go here; the tab also leaves the map.
                if (ShouldDelete(meta))
                {
                    File.Delete(file);
                    var processFile = Path.Combine(TabsDir, Path.GetFileNameWithoutExtension(file) + ".process");
                    if (File.Exists(processFile))
                        File.Delete(processFile);
                    _tabs.TryRemove(tabId, out _);
                    continue;
                }

                // The tab is not yet deletable, so its count is raised and it stays out of the map
                // until a later recovery finds it alive.
                PersistSuspectCount(file, meta, false);
                _tabs.TryRemove(tabId, out _);
            }
            catch { }
        }
    }

    /// <summary>
    /// Spliced into the agent watcher, it relies on that script's $shellPid, $all, $parents (parent
    /// pid to children), $d and $t. It runs a breadth-first search down the process tree from the
    /// shell and stops at the first descendant whose executable name is in the fixed list. $seen
    /// keeps pid cycles from looping, and pids at or below 4 are skipped. The visit cap of process
    /// count plus one writes a .watcher-error file and breaks.
    /// </summary>
    internal const string PidWatcherToolSearch = """

          $q=[Collections.Generic.Queue[int]]::new();$seen=[Collections.Generic.HashSet[int]]::new()
          $q.Enqueue([int]$shellPid);$null=$seen.Add([int]$shellPid);$tool=$null;$visits=0
          while($q.Count -gt 0 -and $null -eq $tool){
            $visits++
            if($visits -gt $all.Count+1){Set-Content "$d\$t.watcher-error" "$((Get-Date).ToUniversalTime().ToString('O')) bfs-visit-cap visits=$visits procs=$($all.Count)" -EA 0;break}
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
          }
    """;

    /// <summary>
    /// Used for script and agent tabs, with no pipe server and no cleanup appended; such tabs never
    /// answer ping, so RecoverAsync keeps them only while their psPid lives. For kind 'agent', a
    /// background runspace polls every 1.5 s for as long as the shell process exists. It rewrites
    /// .title when the title changes or 5 s have passed, and rewrites .process and .pid when the
    /// found tool's pid changes. When the tool disappears, it removes .pid.
    /// </summary>
    private const string ScriptInitTemplate = """
$_tid='__TAB_ID__';$_repo='__REPO__';$_iid='__INSTANCE_ID__';$_cat='__CREATED_AT__'
$_dir="$env:TEMP\ixronex-tabs"
$env:IXRONEX_TAB_ID=$_tid;$env:IXRONEX_REPO=$_repo;$env:IXRONEX_INSTANCE_ID=$_iid
$env:FORCE_COLOR='3'  # claude 를 Start-Process -NoNewWindow 로 띄우면 TTY 감지가 끊겨 색이 사라짐 → Ink/chalk 에 truecolor 강제
[IO.Directory]::CreateDirectory($_dir)|Out-Null
$_tit=[Console]::Title
$_shellStart=(Get-Process -Id $PID).StartTime.ToUniversalTime().ToString('O')
$_wtPid=(Get-CimInstance Win32_Process -Filter "ProcessId=$PID").ParentProcessId
[pscustomobject]@{v=3;kind='__KIND__';role='plan';repo=$_repo;scriptName='__SCRIPT_NAME__';psPid=$PID;tabTitle=$_tit;createdAt=$_cat;shellReadyAt=(Get-Date -Format O);shellStartedAt=$_shellStart;windowsTerminalPid=$_wtPid;instanceId=$_iid}|ConvertTo-Json -Compress|Set-Content "$_dir\$_tid.json" -Encoding UTF8
if('__KIND__' -eq 'agent'){
  $_ixronexPidWatcher=[powershell]::Create()
  $null=$_ixronexPidWatcher.AddScript({
    param($t,$d,$shellPid,$shellStart,$wtPid)
    $lastTool=0;$lastTtl='';$lastTtlAt=[DateTime]::MinValue
    while($null -ne (Get-Process -Id $shellPid -EA 0)){
      $ttl=[Console]::Title
      if($ttl -ne $lastTtl -or ((Get-Date)-$lastTtlAt).TotalSeconds -ge 5){
        [pscustomobject]@{terminalId=$t;title=$ttl;at=(Get-Date).ToUniversalTime().ToString('O')}|ConvertTo-Json -Compress|Set-Content "$d\$t.title" -Encoding UTF8
        $lastTtl=$ttl;$lastTtlAt=Get-Date
      }
      $all=@(Get-CimInstance Win32_Process -EA 0)
      $parents=@{};foreach($p in $all){if(-not $parents.ContainsKey([int]$p.ParentProcessId)){$parents[[int]$p.ParentProcessId]=@()};$parents[[int]$p.ParentProcessId]+=$p}

""" + PidWatcherToolSearch + """

      if($null -ne $tool){
        if([int]$tool.ProcessId -ne $lastTool){
          $tp=Get-Process -Id ([int]$tool.ProcessId) -EA 0
          if($null -ne $tp){
            [pscustomobject]@{terminalId=$t;shellPid=$shellPid;shellStartedAt=$shellStart;toolPid=$tp.Id;toolStartedAt=$tp.StartTime.ToUniversalTime().ToString('O');windowsTerminalPid=$wtPid}|ConvertTo-Json -Compress|Set-Content "$d\$t.process" -Encoding UTF8
            Set-Content "$d\$t.pid" $tp.Id
            $lastTool=$tp.Id
          }
        }
      }
      elseif($lastTool -gt 0){
        Remove-Item "$d\$t.pid" -EA 0
        $lastTool=0
      }
      Start-Sleep -Milliseconds 1500
    }
  }).AddArgument($_tid).AddArgument($_dir).AddArgument($PID).AddArgument($_shellStart).AddArgument([int]$_wtPid)
  $_ixronexPidWatcherAsync=$_ixronexPidWatcher.BeginInvoke()
}

""";
    /// <summary>
    /// The loop relaunches the tool only when .gen has grown since the last launch. 'restart' and
    /// 'resume' bump it before they kill the tool, so the woken loop already sees it; a plain exit
    /// leaves it, so the loop ends. The RPC server starts once, after the first launch.
    /// </summary>
    private const string PsInitTemplate = """

$_tid='__TAB_ID__';$_repo='__REPO__';$_iid='__INSTANCE_ID__';$_cat='__CREATED_AT__'
$_dir="$env:TEMP\ixronex-tabs"
$env:IXRONEX_TAB_ID=$_tid;$env:IXRONEX_REPO=$_repo;$env:IXRONEX_INSTANCE_ID=$_iid
$env:FORCE_COLOR='3'  # claude 를 Start-Process -NoNewWindow 로 띄우면 TTY 감지가 끊겨 색이 사라짐 → Ink/chalk 에 truecolor 강제
[IO.Directory]::CreateDirectory($_dir)|Out-Null
$_tit=[Console]::Title
$_shellStart=(Get-Process -Id $PID).StartTime.ToUniversalTime().ToString('O')
$_wtPid=(Get-CimInstance Win32_Process -Filter "ProcessId=$PID").ParentProcessId
[pscustomobject]@{v=3;kind='claude';role='plan';repo=$_repo;psPid=$PID;tabTitle=$_tit;createdAt=$_cat;shellReadyAt=(Get-Date -Format O);shellStartedAt=$_shellStart;windowsTerminalPid=$_wtPid;instanceId=$_iid}|ConvertTo-Json -Compress|Set-Content "$_dir\$_tid.json" -Encoding UTF8

$_pw=[powershell]::Create()
$null=$_pw.AddScript({
param($t,$d)
$u=[Security.Principal.WindowsIdentity]::GetCurrent().User
$ac=[IO.Pipes.PipeAccessRule]::new($u,'FullControl','Allow')
while($true){
  $sec=[IO.Pipes.PipeSecurity]::new();$sec.AddAccessRule($ac)
  $p=[IO.Pipes.NamedPipeServerStream]::new("ixronex-$t",'InOut',1,'Byte','None',4096,4096,$sec)
  try{
    $p.WaitForConnection()
    $req=[IO.StreamReader]::new($p).ReadLine()|ConvertFrom-Json
    $op=$req.op
    $pf="$d\$t.pid";$gf="$d\$t.gen"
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
      Set-Content "$d\$t.resume" "1"
      $g=if(Test-Path $gf){[int](Get-Content $gf -EA 0)}else{0};Set-Content $gf ($g+1)
      if(Test-Path $pf){$cp=[int](Get-Content $pf -EA 0);Stop-Process -Id $cp -Force -EA 0}
      @{ok=$true}
    }elseif($op -eq 'shutdown-server'){
      $live=(Test-Path $pf) -and ($null -ne (Get-Process -Id ([int](Get-Content $pf -EA 0)) -EA 0))
      if($live){@{ok=$false;error='tool still running'}}else{@{ok=$true;stopping=$true}}
    }elseif($op -eq 'title'){@{ok=$true;title=[Console]::Title}}
    else{@{ok=$false;error="unknown:$op"}}
    $w=[IO.StreamWriter]::new($p);$w.AutoFlush=$true
    $w.WriteLine(($r|ConvertTo-Json -Compress))
    if($op -eq 'shutdown-server' -and $r.ok){break}
  }catch{}finally{$p.Dispose()}
}
}).AddArgument($_tid).AddArgument($_dir)

$_pf="$_dir\$_tid.pid";$_gf="$_dir\$_tid.gen";$_rf="$_dir\$_tid.resume";$_sf="$_dir\$_tid.session";$_g=0;$_rpcStarted=$false;$_first=$true
while($true){
  $_a=@('--dangerously-skip-permissions'__EXTRA_ARGS__)
  if($_first){__FIRST_RUN__}
  elseif(Test-Path $_rf){Remove-Item $_rf -EA 0;$_a+=@('--resume',$_sid)}
  else{$_sid=[guid]::NewGuid().ToString();Set-Content $_sf $_sid;$_a+=@('--session-id',$_sid)}
  $_first=$false
  $cp=Start-Process 'claude' -ArgumentList $_a -PassThru -NoNewWindow
  Set-Content $_pf $cp.Id
  [pscustomobject]@{terminalId=$_tid;shellPid=$PID;shellStartedAt=$_shellStart;toolPid=$cp.Id;toolStartedAt=$cp.StartTime.ToUniversalTime().ToString('O');windowsTerminalPid=[int]$_wtPid}|ConvertTo-Json -Compress|Set-Content "$_dir\$_tid.process" -Encoding UTF8
  if(-not $_rpcStarted){$null=$_pw.BeginInvoke();$_rpcStarted=$true}
  $cp.WaitForExit()
  Remove-Item $_pf -EA 0
  $ng=if(Test-Path $_gf){[int](Get-Content $_gf -EA 0)}else{0}
  if($ng -gt $_g){$_g=$ng;continue}
  break
}
""" + ScriptCleanup;
    /// <summary>
    /// Shares the pipe server of the template above, which serves one client at a time under an ACL
    /// granting the current user full control. It lacks shutdown-server, so its server loop never
    /// breaks. Every launch passes the remote-control and debug-file arguments, plus the session
    /// name when one is given. Relaunches add -c instead of session ids, and a .resume file is only
    /// removed, without changing arguments. The .gen comparison still decides whether the loop
    /// relaunches.
    /// </summary>
    private const string RcPsInitTemplate = """

$_tid='__TAB_ID__';$_repo='__REPO__';$_iid='__INSTANCE_ID__';$_cat='__CREATED_AT__'
$_dir="$env:TEMP\ixronex-tabs"
$env:IXRONEX_TAB_ID=$_tid;$env:IXRONEX_REPO=$_repo;$env:IXRONEX_INSTANCE_ID=$_iid
$env:FORCE_COLOR='3'  # claude 를 Start-Process -NoNewWindow 로 띄우면 TTY 감지가 끊겨 색이 사라짐 → Ink/chalk 에 truecolor 강제
[IO.Directory]::CreateDirectory($_dir)|Out-Null
$_tit=[Console]::Title
$_shellStart=(Get-Process -Id $PID).StartTime.ToUniversalTime().ToString('O')
$_wtPid=(Get-CimInstance Win32_Process -Filter "ProcessId=$PID").ParentProcessId
[pscustomobject]@{v=3;kind='claude';role='plan';repo=$_repo;psPid=$PID;tabTitle=$_tit;createdAt=$_cat;shellReadyAt=(Get-Date -Format O);shellStartedAt=$_shellStart;windowsTerminalPid=$_wtPid;instanceId=$_iid}|ConvertTo-Json -Compress|Set-Content "$_dir\$_tid.json" -Encoding UTF8

$_pw=[powershell]::Create()
$null=$_pw.AddScript({
param($t,$d)
$u=[Security.Principal.WindowsIdentity]::GetCurrent().User
$ac=[IO.Pipes.PipeAccessRule]::new($u,'FullControl','Allow')
while($true){
  $sec=[IO.Pipes.PipeSecurity]::new();$sec.AddAccessRule($ac)
  $p=[IO.Pipes.NamedPipeServerStream]::new("ixronex-$t",'InOut',1,'Byte','None',4096,4096,$sec)
  try{
    $p.WaitForConnection()
    $req=[IO.StreamReader]::new($p).ReadLine()|ConvertFrom-Json
    $op=$req.op
    $pf="$d\$t.pid";$gf="$d\$t.gen"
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
      Set-Content "$d\$t.resume" "1"
      $g=if(Test-Path $gf){[int](Get-Content $gf -EA 0)}else{0};Set-Content $gf ($g+1)
      if(Test-Path $pf){$cp=[int](Get-Content $pf -EA 0);Stop-Process -Id $cp -Force -EA 0}
      @{ok=$true}
    }elseif($op -eq 'title'){@{ok=$true;title=[Console]::Title}}
    else{@{ok=$false;error="unknown:$op"}}
    $w=[IO.StreamWriter]::new($p);$w.AutoFlush=$true
    $w.WriteLine(($r|ConvertTo-Json -Compress))
  }catch{}finally{$p.Dispose()}
}
}).AddArgument($_tid).AddArgument($_dir)

$_pf="$_dir\$_tid.pid";$_gf="$_dir\$_tid.gen";$_rf="$_dir\$_tid.resume";$_df="$_dir\$_tid.debug";$_g=0;$_rpcStarted=$false;$_first=$true
while($true){
  $_a=@('--dangerously-skip-permissions','--remote-control','--debug-file',$_df__HOOK_ARGS__)
  if('__RC_NAME__'.Length -gt 0){$_a+=@('__RC_NAME__')}
  if(-not $_first){$_a+=@('-c')}
  if(Test-Path $_rf){Remove-Item $_rf -EA 0}
  $_first=$false
  $cp=Start-Process 'claude' -ArgumentList $_a -PassThru -NoNewWindow
  Set-Content $_pf $cp.Id
  [pscustomobject]@{terminalId=$_tid;shellPid=$PID;shellStartedAt=$_shellStart;toolPid=$cp.Id;toolStartedAt=$cp.StartTime.ToUniversalTime().ToString('O');windowsTerminalPid=[int]$_wtPid}|ConvertTo-Json -Compress|Set-Content "$_dir\$_tid.process" -Encoding UTF8
  if(-not $_rpcStarted){$null=$_pw.BeginInvoke();$_rpcStarted=$true}
  $cp.WaitForExit()
  Remove-Item $_pf -EA 0
  $ng=if(Test-Path $_gf){[int](Get-Content $_gf -EA 0)}else{0}
  if($ng -gt $_g){$_g=$ng;continue}
  break
}
""" + ScriptCleanup;

    /// <summary>
    /// Only tabs already in the map with PsPid 0 are updated; files for unknown tabs are skipped.
    /// Read or parse errors are ignored, and the next call tries again.
    /// </summary>
    public void RefreshPsPids()
    {
        if (!Directory.Exists(TabsDir)) return;
        foreach (var file in Directory.GetFiles(TabsDir, "*.json"))
        {
            try
            {
                var tabId = Path.GetFileNameWithoutExtension(file);
                if (!_tabs.TryGetValue(tabId, out var t)) continue;
                if (t.PsPid > 0) continue;

                var json = File.ReadAllText(file);
                var m = JsonSerializer.Deserialize<IxronexTabMeta>(json, Jso);
                if (m?.PsPid > 0)
                    _tabs[tabId] = t with { PsPid = m.PsPid };
            }
            catch { }
        }
    }

    /// <summary>
    /// __FIRST_RUN__ sets the first launch's session arguments. A resumeSessionId that parses as a
    /// GUID gives --resume. A valid newSessionId gives that exact --session-id. Otherwise the
    /// script makes a random GUID session. Later relaunches follow the template's own .resume and
    /// new-session branch. firstRunArgs is inserted verbatim, so it must already be PowerShell
    /// array-element syntax.
    /// </summary>
    public static string BuildScript(
        string tabId,
        string repoKey,
        string instanceId = "",
        string createdAt = "",
        bool chrome = false,
        string firstRunArgs = "",
        string? resumeSessionId = null,
        string? newSessionId = null)
    {
        // The parsed Guid is interpolated in its hyphenated hex form, which has no quotes, so it
        // needs no escaping inside the single-quoted literal. A resume id that does not parse
        // falls back to a random session without error.
        var runArgLines = resumeSessionId != null && Guid.TryParse(resumeSessionId, out var resumeId)
            ? $"$_sid='{resumeId}';Set-Content $_sf $_sid;$_a+=@('--resume',$_sid)"
            : "$_sid=[guid]::NewGuid().ToString();Set-Content $_sf $_sid;$_a+=@('--session-id',$_sid)";
        if (newSessionId != null)
        {
            // Any non-null resumeSessionId, even an unparseable one, makes a newSessionId throw,
            // as does a newSessionId that is not a GUID.
            if (resumeSessionId != null || !Guid.TryParse(newSessionId, out var freshId))
                throw new ArgumentException("새 대화 ID를 확인해 주세요.");
            runArgLines = $"$_sid='{freshId}';Set-Content $_sf $_sid;$_a+=@('--session-id',$_sid)";
        }
        if (!string.IsNullOrEmpty(firstRunArgs))
            runArgLines += $";$_a+=@({firstRunArgs})";
        // Each value lands inside a single-quoted PowerShell literal, where a quote is written
        // twice, so a'b becomes 'a''b'. A null tab id becomes empty.
        var safeTabId = (tabId ?? "").Replace("'", "''");
        var safeRepo = repoKey.Replace("'", "''");
        var safeInstanceId = instanceId.Replace("'", "''");
        // An empty createdAt defaults to the current UTC time in round-trip format.
        var created = (string.IsNullOrEmpty(createdAt) ? DateTime.UtcNow.ToString("O") : createdAt).Replace("'", "''");
        // __EXTRA_ARGS__ sits right after the first element of $_a=@(...), so anything inserted
        // there must start with a comma, as ",'--chrome'" does.
        return PsInitTemplate
            .Replace("__TAB_ID__", safeTabId)
            .Replace("__REPO__", safeRepo)
            .Replace("__INSTANCE_ID__", safeInstanceId)
            .Replace("__CREATED_AT__", created)
            .Replace("__EXTRA_ARGS__", (chrome ? ",'--chrome'" : "") + HookArgs())
            .Replace("__FIRST_RUN__", runArgLines);
    }

    /// <summary>
    /// Runs on every script build, so the settings-file step repeats for each tab launched.
    /// </summary>
    private static string HookArgs() => ClaudeAskingHooks.PsArgs(ClaudeAskingHooks.EnsureSettingsFile());

    /// <summary>
    /// An empty or null sessionName turns the template's length check into ''.Length, which is 0,
    /// so no name argument is added.
    /// </summary>
    public static string BuildRemoteControlScript(string tabId, string repoKey, string instanceId, string createdAt, string sessionName)
    {
        var safeTabId = (tabId ?? "").Replace("'", "''");
        var safeRepo = repoKey.Replace("'", "''");
        var safeInstanceId = instanceId.Replace("'", "''");
        var safeName = (sessionName ?? "").Replace("'", "''");
        var created = (string.IsNullOrEmpty(createdAt) ? DateTime.UtcNow.ToString("O") : createdAt).Replace("'", "''");
        return RcPsInitTemplate
            .Replace("__TAB_ID__", safeTabId)
            .Replace("__REPO__", safeRepo)
            .Replace("__INSTANCE_ID__", safeInstanceId)
            .Replace("__CREATED_AT__", created)
            .Replace("__RC_NAME__", safeName)
            .Replace("__HOOK_ARGS__", HookArgs());
    }

    /// <summary>
    /// Kind defaults to "script", and only "agent" starts the process and title watcher. The
    /// escaped kind is written both into the metadata and into the script's comparison, so the two
    /// always hold the same text.
    /// </summary>
    public static string BuildScriptInit(
        string tabId, string repoKey, string instanceId = "", string createdAt = "",
        string kind = "script", string scriptName = "")
    {
        var safeTabId = (tabId ?? "").Replace("'", "''");
        var safeRepo = repoKey.Replace("'", "''");
        var safeInstanceId = instanceId.Replace("'", "''");
        var safeKind = kind.Replace("'", "''");
        var safeName = scriptName.Replace("'", "''");
        var created = (string.IsNullOrEmpty(createdAt) ? DateTime.UtcNow.ToString("O") : createdAt).Replace("'", "''");
        return ScriptInitTemplate
            .Replace("__TAB_ID__", safeTabId)
            .Replace("__REPO__", safeRepo)
            .Replace("__INSTANCE_ID__", safeInstanceId)
            .Replace("__CREATED_AT__", created)
            .Replace("__KIND__", safeKind)
            .Replace("__SCRIPT_NAME__", safeName);
    }
}
