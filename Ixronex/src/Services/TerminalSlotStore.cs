/*
 * Keeps a persisted list of terminal slots in a JSON file and reconciles it against live terminal
 * sessions, a project catalog and process probes. Each mutation works on a copy of the slot
 * dictionary under _gate, then writes it to disk through Commit, and only adopts it in memory
 * after the write succeeds. Launches follow ReserveLaunch then FinishLaunch; closes follow
 * BeginClose, CloseProgress, PrepareCloseExit, then CompleteClose or FailClose. Pending launch and
 * close ids live only in memory, so a slot that still carries one after a restart is marked failed
 * or interrupted. Changed is raised outside the lock after each successful write.
 */
using System.Collections.Immutable;
using System.Collections.Frozen;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Ixronex.Models;
namespace Ixronex.Services;
public sealed class TerminalSlotStore
{
 /// <summary>
 /// Lazily built process-wide instance that uses the default path, the UTC clock, ProbeProcess and
 /// the derived boot time.
 /// </summary>
 public static TerminalSlotStore Shared => SharedInstance.Value;
 static readonly Lazy<TerminalSlotStore> SharedInstance=new(()=>new TerminalSlotStore());
 /// <summary>
 /// The clock and process probe are injectable, so every time and liveness decision in this class
 /// goes through these two delegates.
 /// </summary>
 readonly string _path; readonly Func<DateTime> _clock; readonly Func<TerminalSlot,SlotProcessEvidence> _process;
 /// <summary>
 /// System boot time in UTC, used to label interruptions whose last observation predates the
 /// current boot.
 /// </summary>
 readonly DateTime _bootUtc;
 /// <summary>
 /// _metadataBusy is 0 or 1 and is switched with Interlocked, so at most one metadata enrichment
 /// task runs at a time.
 /// </summary>
 AllTerminalStore? _source; int _metadataBusy;
 readonly object _gate=new();
 /// <summary>
 /// Slot ids compare case-insensitively here and in every copy made from this dictionary.
 /// </summary>
 Dictionary<string,TerminalSlot> _slots=new(StringComparer.OrdinalIgnoreCase);
 IReadOnlyList<IxronexProject> _projects=Array.Empty<IxronexProject>();
 ImmutableArray<TerminalSession> _sessions=ImmutableArray<TerminalSession>.Empty;
 DateTime _metadataAt=DateTime.MinValue;
 /// <summary>
 /// In-memory sets of launch attempt ids and close operation ids started by this instance. They are
 /// not persisted, so after a restart no persisted id is active.
 /// </summary>
 readonly HashSet<string> _activeAttempts=new(),_activeCloses=new();
 /// <summary>
 /// Tab ids the user removed while they were still live. Reconcile skips these tabs so they are not
 /// adopted again.
 /// </summary>
 HashSet<string> _detached=new(StringComparer.OrdinalIgnoreCase);
 /// <summary>
 /// Returns a copy, so callers can't see or cause changes to the set under the lock.
 /// </summary>
 public IReadOnlySet<string> DetachedIds { get { lock(_gate)return _detached.ToHashSet(StringComparer.OrdinalIgnoreCase);} }
 /// <summary>
 /// Once _readOnly is set, it is never cleared for the life of the instance, and every write
 /// returns false.
 /// </summary>
 public string? Error { get; private set; } bool _readOnly;
 public bool CanWrite { get { lock(_gate)return !_readOnly;} }
 public event Action? Changed;
 /// <summary>
 /// Snapshot sorted by Order, taken under the lock.
 /// </summary>
 public IReadOnlyList<TerminalSlot> Current { get { lock(_gate)return _slots.Values.OrderBy(s=>s.Order).ToArray(); } }
 public SlotProcessEvidence ProcessEvidence(TerminalSlot slot)=>_process(slot);
 /// <summary>
 /// A missing file gives an empty, writable store. Otherwise the file must be version 1 with a
 /// non-null slot list, every slot must pass Validate, and every detached id must be 8 hex digits.
 /// Any failure, including I/O or JSON errors, leaves the slots empty, makes the store read-only
 /// and sets Error. The boot time is now minus the system uptime in milliseconds.
 /// </summary>
 public TerminalSlotStore(string? path=null,Func<DateTime>? clock=null,Func<TerminalSlot,SlotProcessEvidence>? process=null,DateTime? bootUtc=null){_path=path??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ZalreRel","Ixronex","terminal_slots.json");_clock=clock??(()=>DateTime.UtcNow);_process=process??ProbeProcess;_bootUtc=bootUtc??DateTime.UtcNow.AddMilliseconds(-Environment.TickCount64);try{if(!File.Exists(_path))return;var doc=JsonSerializer.Deserialize<Document>(File.ReadAllText(_path),Json);if(doc?.Version!=1||doc.Slots==null)throw new InvalidDataException("지원하지 않는 자리 파일 형식입니다.");foreach(var s in doc.Slots)Validate(s);if(doc.Detached?.Any(id=>!IsValidId(id))==true)throw new InvalidDataException("잘못된 연결 해제 ID입니다.");_detached=(doc.Detached??new()).ToHashSet(StringComparer.OrdinalIgnoreCase);_slots=doc.Slots.ToDictionary(s=>s.Id,StringComparer.OrdinalIgnoreCase);}catch(Exception e){_readOnly=true;Error="자리 파일을 읽지 못해 저장을 보류합니다: "+e.Message;}}
 public void Connect(AllTerminalStore source) {
  lock(_gate) {
   // Connecting the same source twice does nothing, and a different second source is rejected. The
   // handler is attached under the lock and the first reconcile runs after it is released.
   if(ReferenceEquals(_source,source))return;
   if(_source!=null)throw new InvalidOperationException("자리 저장소의 관측 소스가 이미 연결되어 있습니다.");
   _source=source;source.SessionsChanged+=OnSessions;
  }
  OnSessions(source.Current);
 }
 /// <summary>
 /// Stores copies of each project's name and repo path list, so later changes to the caller's
 /// objects don't leak in. Observe(null) then reconciles against the sessions already held.
 /// </summary>
 public void UpdateCatalog(IReadOnlyList<IxronexProject> projects){lock(_gate)_projects=projects.Select(p=>new IxronexProject{Name=p.Name,RepoPaths=p.RepoPaths.ToList()}).ToArray();Observe(null);}
 void OnSessions(ImmutableArray<TerminalSession> sessions){
  // Passing readSource=true re-reads the connected source's Current, so the sessions argument only
  // feeds the metadata trigger below.
  Reconcile(null,true);
  // Enrichment runs only when writes are allowed and some running session has a tool pid and is
  // inferred as TerminalSlotKind.Claude.
  if(!CanWrite||!sessions.Any(s=>s.IsRunning&&s.ClaudePid>0&&InferKind(s)==TerminalSlotKind.Claude))return;
  // Throttled to one start every 30 seconds by the clock. The compare-exchange also skips the
  // start while an earlier task still holds the busy flag.
  if(_clock()-_metadataAt<TimeSpan.FromSeconds(30)||Interlocked.CompareExchange(ref _metadataBusy,1,0)!=0)return;
  _metadataAt=_clock();
  // Runs off the caller's thread. The finally block releases the busy flag even when listing or
  // enrichment throws, so later triggers can start again.
  _=Task.Run(()=>{try{EnrichClaudeMetadata(SessionCloseout.ListRunningAgents(5_000,false));}catch(Exception e){LogService.Error("TerminalSlots.Metadata",e);}finally{Volatile.Write(ref _metadataBusy,0);}});
 }
 /// <summary>
 /// A null sequence keeps the current sessions and only re-runs the reconcile rules.
 /// </summary>
 public void Observe(IEnumerable<TerminalSession>? sessions){Reconcile(sessions,false);}
 void Reconcile(IEnumerable<TerminalSession>? sessions,bool readSource){
  var saved=false;
  lock(_gate){
   // Sessions are replaced before the read-only check, so ProcessEvidence and launch checks still
   // see fresh sessions when writes are blocked.
   if(readSource&&_source!=null)_sessions=_source.Current;
   else if(sessions!=null)_sessions=sessions.ToImmutableArray();
   if(_readOnly)return;
   // Every rule below edits this copy. _slots changes only through Commit.
   var next=new Dictionary<string,TerminalSlot>(_slots,StringComparer.OrdinalIgnoreCase);
   // A persisted close id that this instance did not start can't be resumed. Its slot becomes
   // Failed in the close phase, and its state becomes Interrupted when the processes probe Dead,
   // otherwise Unknown.
   foreach(var stale in next.Values.Where(s=>s.CloseOperationId!=null&&!_activeCloses.Contains(s.CloseOperationId)).ToArray())next[stale.Id]=stale with{CloseOperationId=null,CloseIntentUtc=null,ClosePhase=TerminalSlotClosePhase.Failed,State=_process(stale)==SlotProcessEvidence.Dead?TerminalSlotState.Interrupted:TerminalSlotState.Unknown,Error="앱 재시작으로 마감 확인이 중단됐습니다. 자동으로 다시 입력하지 않습니다.",CloseDetail="마감 재확인 필요"};
   // Adopts terminals only from repos that have a path and a project and are not ambiguous, and
   // only tabs whose id is 8 hex digits and not detached.
   foreach(var repo in TerminalSlotProjection.Build(_projects,null,_sessions,next.Values.ToArray()).Where(r=>!string.IsNullOrEmpty(r.Path)&&!string.IsNullOrEmpty(r.Project)&&!r.IsAmbiguous))foreach(var term in repo.Terminals.Where(s=>IsValidId(s.TabId)&&!_detached.Contains(s.TabId))){
    // New slots go after the current maximum Order, so the first slot in an empty store gets 0.
    // The name is the tab's single-line base title, or the tab id when the title is blank.
    if(!next.TryGetValue(term.TabId,out var added))added=new TerminalSlot{Id=term.TabId,ProjectName=repo.Project,RepoKey=repo.Name,Name=string.IsNullOrWhiteSpace(term.BaseTitle)?term.TabId:SessionCloseout.OneLine(term.BaseTitle),Kind=InferKind(term),Order=next.Values.Select(x=>x.Order).DefaultIfEmpty(-1).Max()+1,DesktopId=term.DesktopId,WindowGroup=DefaultGroup(repo.Name,term.DesktopId)};
    next[added.Id]=added;
   }
   foreach(var s in _sessions.Where(TerminalSlotProjection.IsEligible)){
    if(!next.TryGetValue(s.TabId,out var cur))continue;
    // A Stopped slot whose processes probe Dead is left alone even while an eligible session still
    // carries its tab.
    if(cur.State!=TerminalSlotState.Stopped||_process(cur)!=SlotProcessEvidence.Dead){
     var observedState=TerminalSlotTransitions.Observe(cur,true,OrphanSessionDetector.Current.Any(o=>o.TabId==s.TabId),SlotProcessEvidence.Alive,_clock());
     // An attempt id that is not in _activeAttempts was started by an earlier run or has already
     // finished, so its outcome can't be confirmed.
     var interruptedAttempt=cur.StartMode!=TerminalSlotStartMode.NewConversation&&cur.LaunchAttemptId!=null&&!_activeAttempts.Contains(cur.LaunchAttemptId);
     if(interruptedAttempt)observedState=TerminalSlotState.Failed;
     if(cur.SessionVerificationPending&&cur.LaunchAttemptId==null)observedState=TerminalSlotState.Failed;
     // This runs last, so an attempt still in progress here shows Starting and overrides the
     // Failed results set just above.
     if(cur.StartMode!=TerminalSlotStartMode.NewConversation&&cur.LaunchAttemptId!=null&&_activeAttempts.Contains(cur.LaunchAttemptId))observedState=TerminalSlotState.Starting;
     // Start times are read from the live process only when a pid changes, so an unchanged pid
     // keeps its recorded start. That recorded start is what ProbeProcess and enrichment compare
     // against to detect pid reuse.
     var merged=cur with{State=observedState,LaunchAttemptId=cur.LaunchAttemptId!=null&&!_activeAttempts.Contains(cur.LaunchAttemptId)?null:cur.LaunchAttemptId,Error=interruptedAttempt?"앱 재시작으로 대화 연결 확인이 중단됐습니다. 실행 중인 터미널을 확인해 주세요.":cur.Error,SessionVerificationPending=cur.SessionVerificationPending||interruptedAttempt,LastObservedUtc=s.LastSeenUtc,ShellPid=s.PsPid,ToolPid=s.ClaudePid,ShellStartedUtc=cur.ShellPid==s.PsPid?cur.ShellStartedUtc:StartTime(s.PsPid),ToolStartedUtc=cur.ToolPid==s.ClaudePid?cur.ToolStartedUtc:StartTime(s.ClaudePid),DesktopId=cur.DesktopId,Kind=cur.Kind==TerminalSlotKind.UnknownAgent?InferKind(s):cur.Kind};
     // Skips a write when only LastObservedUtc moved and by less than 30 seconds. For example,
     // with nothing else changed, 20 seconds later is skipped and 31 seconds later is written.
     if(merged with{LastObservedUtc=cur.LastObservedUtc}==cur&&cur.LastObservedUtc!=null&&(merged.LastObservedUtc-cur.LastObservedUtc)<TimeSpan.FromSeconds(30))continue;
     next[cur.Id]=merged;
    }
   }
   // Slots with no eligible session get their state from the process probe instead. A slot whose
   // close is still active stays Closing, and only a change of state is written.
   foreach(var slot in next.Values.ToArray()){if(!_sessions.Any(s=>s.TabId==slot.Id&&TerminalSlotProjection.IsEligible(s))){var state=TerminalSlotTransitions.Observe(slot,false,OrphanSessionDetector.Current.Any(o=>o.TabId==slot.Id),_process(slot),_clock());if(slot.CloseOperationId!=null&&_activeCloses.Contains(slot.CloseOperationId))state=TerminalSlotState.Closing;if(state!=slot.State)next[slot.Id]=slot with{State=state};}}
   // Gives a stale launch a 30-second grace period while it still shows Starting. After that, or
   // in any other state, the attempt id is dropped and the state becomes Failed when the processes
   // probe Dead, otherwise Unknown.
   foreach(var slot in next.Values.Where(s=>s.LaunchAttemptId!=null&&!_activeAttempts.Contains(s.LaunchAttemptId)).ToArray())if(slot.State==TerminalSlotState.Starting&&(_clock()-slot.StartRequestedUtc)<TimeSpan.FromSeconds(30))continue;else next[slot.Id]=slot with{LaunchAttemptId=null,State=_process(slot)==SlotProcessEvidence.Dead?TerminalSlotState.Failed:TerminalSlotState.Unknown,Error="앱 재시작으로 실행 확인이 중단됐습니다. 자동 재시도하지 않습니다."};
   // The first time is kept once set. An interruption is labelled LostExitUnknown when the slot
   // was last observed before boot; a null LastObservedUtc compares false and keeps the existing
   // label, or CrashOrPowerLoss when there is none.
   foreach(var slot in next.Values.Where(s=>s.State==TerminalSlotState.Interrupted).ToArray())next[slot.Id]=slot with{InterruptedAtUtc=slot.InterruptedAtUtc??_clock(),Interruption=(slot.LastObservedUtc<_bootUtc)?TerminalSlotInterruption.LostExitUnknown:(slot.Interruption==TerminalSlotInterruption.None?TerminalSlotInterruption.CrashOrPowerLoss:slot.Interruption)};
   var windowClosedSlots=next.Values.Where(s=>s.State==TerminalSlotState.Interrupted&&s.Interruption==TerminalSlotInterruption.WindowClosed).ToArray();
   // The count includes the slot itself, so a second Interrupted slot within 10 seconds is needed.
   // For example, two window-closed slots interrupted 7 seconds apart are both relabelled Crash.
   for(var i=0;i<windowClosedSlots.Length;i++){var slot=windowClosedSlots[i];if(next.Values.Count(s=>s.State==TerminalSlotState.Interrupted&&s.InterruptedAtUtc!=null&&slot.InterruptedAtUtc!=null&&Math.Abs((s.InterruptedAtUtc.Value-slot.InterruptedAtUtc.Value).TotalSeconds)<=10)>1)next[slot.Id]=slot with{Interruption=TerminalSlotInterruption.Crash};}
   // Nothing is written when the records are value-equal. A failed Commit leaves saved false, so
   // no Changed event is raised.
   if(!Same(_slots,next))saved=Commit(next);
  }
  // Raised after the lock is released, so subscribers run without holding _gate.
  if(saved)Changed?.Invoke();
 }
 public TerminalSlot Add(string project,string repo,string name,TerminalSlotKind kind,string relativeDirectory,string desktop,string group){
  TerminalSlot slot;
  // The id is the first 8 hex characters of a new GUID, so it passes IsValidId. RequireCommit
  // throws IOException when the write fails, and then no event is raised.
  lock(_gate){slot=new TerminalSlot{Id=Guid.NewGuid().ToString("N")[..8],ProjectName=project,RepoKey=repo,Name=name.Trim(),HasCustomName=true,Kind=kind,WorkingDirectoryRelative=relativeDirectory,DesktopId=desktop,WindowGroup=group,Order=_slots.Values.Select(s=>s.Order).DefaultIfEmpty(-1).Max()+1};Validate(slot);var next=new Dictionary<string,TerminalSlot>(_slots,StringComparer.OrdinalIgnoreCase){[slot.Id]=slot};RequireCommit(next);}
  Changed?.Invoke();return slot;
 }
 /// <summary>
 /// Edits are refused while a launch or close is pending. While a slot is live or its liveness is
 /// unproven, changes to kind (unless it was UnknownAgent), directory, branch, desktop or group are
 /// refused, but name and order still apply. State and pids always come from the stored record.
 /// </summary>
 public void Edit(TerminalSlot edited){lock(_gate){Validate(edited);if(!_slots.TryGetValue(edited.Id,out var cur))throw new InvalidOperationException("자리를 찾지 못했습니다.");if(cur.LaunchAttemptId!=null||cur.CloseOperationId!=null||cur.State==TerminalSlotState.Closing)throw new InvalidOperationException("진행 중인 작업이 끝난 뒤 편집해 주세요.");if((cur.State is TerminalSlotState.Running or TerminalSlotState.Starting or TerminalSlotState.Unknown||(cur.State!=TerminalSlotState.Stopped&&_process(cur)!=SlotProcessEvidence.Dead))&&((cur.Kind!=TerminalSlotKind.UnknownAgent&&cur.Kind!=edited.Kind)||cur.WorkingDirectoryRelative!=edited.WorkingDirectoryRelative||cur.WorktreeBranch!=edited.WorktreeBranch||cur.DesktopId!=edited.DesktopId||cur.WindowGroup!=edited.WindowGroup))throw new InvalidOperationException("실행 중인 자리 설정은 종료 후 변경할 수 있습니다.");var next=new Dictionary<string,TerminalSlot>(_slots,StringComparer.OrdinalIgnoreCase);next[cur.Id]=cur with{Name=edited.Name,HasCustomName=cur.HasCustomName||!string.Equals(cur.Name,edited.Name,StringComparison.Ordinal),Kind=edited.Kind,WorkingDirectoryRelative=edited.WorkingDirectoryRelative,WorktreeBranch=edited.WorktreeBranch,DesktopId=edited.DesktopId,WindowGroup=edited.WindowGroup,Order=edited.Order};RequireCommit(next);}Changed?.Invoke();}
 public void Remove(string id,bool detachLive=false){
  // An unknown id returns quietly. Without detachLive, a slot with a running session or with
  // processes not proven dead is refused, unless it is Stopped. With detachLive, the tab id is
  // also recorded as detached so Reconcile won't adopt it again.
  lock(_gate){if(!_slots.TryGetValue(id,out var cur))return;if(cur.LaunchAttemptId!=null||cur.CloseOperationId!=null||(!detachLive&&(_sessions.Any(s=>s.TabId==id&&s.IsRunning)||(_process(cur)!=SlotProcessEvidence.Dead&&cur.State!=TerminalSlotState.Stopped))))throw new InvalidOperationException("실행 중이거나 생존 여부를 확인하지 못한 자리는 제거할 수 없습니다.");var next=new Dictionary<string,TerminalSlot>(_slots,StringComparer.OrdinalIgnoreCase);next.Remove(id);var detached=_detached.ToHashSet(StringComparer.OrdinalIgnoreCase);if(detachLive)detached.Add(id);if(!Commit(next,detached))throw new IOException(Error??"연결 해제 저장에 실패했습니다.");}
  Changed?.Invoke();
 }
 public TerminalSlot ReserveLaunch(string id,bool explicitNewConversation,TerminalSlotStartOptions? options=null){TerminalSlot updated;
  // A mode other than NewConversation needs a TerminalSlotKind.Claude slot and a GUID session id.
  // Resume needs the slot's own id, while Handoff needs a different id and a prompt. No other slot
  // may be launching, verifying or running with that id, and this slot must not be attached or
  // live.
  lock(_gate){if(!_slots.TryGetValue(id,out var cur))throw new InvalidOperationException("자리를 찾지 못했습니다.");options??=new TerminalSlotStartOptions(TerminalSlotStartMode.NewConversation);if(!Enum.IsDefined(options.Mode))throw new ArgumentException("실행 방식을 확인해 주세요.");if(options.Expected!=null&&TerminalSlotRestoreService.DefinitionKey(cur)!=TerminalSlotRestoreService.DefinitionKey(options.Expected))throw new InvalidOperationException("검토 이후 자리 설정이나 대화 ID가 바뀌었습니다. 다시 확인해 주세요.");if(options.Mode!=TerminalSlotStartMode.NewConversation&&(cur.Kind!=TerminalSlotKind.Claude||!Guid.TryParse(options.SessionId,out _)||(options.Mode==TerminalSlotStartMode.Resume&&!string.Equals(cur.ClaudeSessionId,options.SessionId,StringComparison.OrdinalIgnoreCase))))throw new InvalidOperationException("이 자리의 정확한 Claude 대화 ID를 확인해 주세요.");if(options.Mode==TerminalSlotStartMode.Handoff&&string.Equals(cur.ClaudeSessionId,options.SessionId,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("인계 문서 시작에는 새 대화 ID가 필요합니다.");if(options.Mode==TerminalSlotStartMode.Handoff&&string.IsNullOrWhiteSpace(options.Prompt))throw new InvalidOperationException("인계 문서 시작 요청이 없습니다.");if(options.Mode!=TerminalSlotStartMode.NewConversation&&_slots.Values.Any(s=>s.Id!=id&&(s.LaunchAttemptId!=null&&string.Equals(s.RequestedSessionId,options.SessionId,StringComparison.OrdinalIgnoreCase)||(s.SessionVerificationPending&&_process(s)!=SlotProcessEvidence.Dead&&string.Equals(s.RequestedSessionId,options.SessionId,StringComparison.OrdinalIgnoreCase))||(s.State==TerminalSlotState.Running&&string.Equals(s.ClaudeSessionId,options.SessionId,StringComparison.OrdinalIgnoreCase)))))throw new InvalidOperationException("같은 대화가 다른 자리에 이미 연결됐거나 복원 중입니다.");var attached=cur.LaunchAttemptId!=null||cur.CloseOperationId!=null||_sessions.Any(s=>s.TabId==id&&s.IsRunning)&&(cur.State!=TerminalSlotState.Stopped||_process(cur)!=SlotProcessEvidence.Dead)||cur.State is TerminalSlotState.Running or TerminalSlotState.Starting or TerminalSlotState.Unknown or TerminalSlotState.Closing;if(attached||(cur.State!=TerminalSlotState.Stopped&&_process(cur)!=SlotProcessEvidence.Dead))throw new InvalidOperationException("이 자리에 탭이 실행 중이거나 시작 확인 중입니다.");
 // The attempt id is added to _activeAttempts only after RequireCommit succeeds. A failed write
 // therefore leaves no active attempt behind. Close fields are reset so the new run starts clean.
 if(cur.State==TerminalSlotState.Interrupted&&!explicitNewConversation&&options.Mode==TerminalSlotStartMode.NewConversation)throw new InvalidOperationException("중단된 자리입니다. 새 대화로 시작할지 먼저 선택해 주세요.");updated=cur with{State=TerminalSlotState.Starting,StartRequestedUtc=_clock(),LaunchAttemptId=Guid.NewGuid().ToString("N"),Error=null,StartMode=options.Mode,RequestedSessionId=options.SessionId,SessionVerificationPending=options.Mode!=TerminalSlotStartMode.NewConversation,WorktreeBranch=options.VerifiedBranch??cur.WorktreeBranch,HandoffSessionId=options.HandoffSessionId??cur.HandoffSessionId??(cur.HandoffPath!=null?cur.ClaudeSessionId:null),ClosePhase=TerminalSlotClosePhase.None,LastCloseId=null,CloseDocumented=false,CloseDetail=null,CloseCompletedUtc=null};var next=new Dictionary<string,TerminalSlot>(_slots,StringComparer.OrdinalIgnoreCase){[id]=updated};RequireCommit(next);_activeAttempts.Add(updated.LaunchAttemptId);} Changed?.Invoke();return updated;}
 /// <summary>
 /// The attempt is removed from the active set first, even when the slot has moved on. For resume
 /// and handoff modes, success also needs a GUID equal to the requested id. An error gives Failed,
 /// except that a new-conversation slot already Running stays Running.
 /// </summary>
 public void FinishLaunch(string id,string attemptId,string? error,string? verifiedSessionId=null){lock(_gate){_activeAttempts.Remove(attemptId);if(!_slots.TryGetValue(id,out var cur)||cur.LaunchAttemptId!=attemptId)return;if(error==null&&cur.StartMode!=TerminalSlotStartMode.NewConversation&&(!Guid.TryParse(verifiedSessionId,out _)||!string.Equals(cur.RequestedSessionId,verifiedSessionId,StringComparison.OrdinalIgnoreCase)))error="실제 대화 ID 연결 확인이 완료되지 않았습니다.";var next=new Dictionary<string,TerminalSlot>(_slots,StringComparer.OrdinalIgnoreCase){[id]=cur with{LaunchAttemptId=null,State=error==null?TerminalSlotState.Running:cur.StartMode==TerminalSlotStartMode.NewConversation&&cur.State==TerminalSlotState.Running?cur.State:TerminalSlotState.Failed,Error=error,ClaudeSessionId=error==null&&Guid.TryParse(verifiedSessionId,out _)?verifiedSessionId:cur.ClaudeSessionId,SessionVerificationPending=cur.StartMode!=TerminalSlotStartMode.NewConversation&&error!=null,Interruption=error==null?TerminalSlotInterruption.None:cur.Interruption,InterruptedAtUtc=error==null?null:cur.InterruptedAtUtc}};RequireCommit(next);}Changed?.Invoke();}
 /// <summary>
 /// All targets are checked against one copy before the single commit, so one bad target writes
 /// nothing. Each must be a running TerminalSlotKind.Claude slot whose session still has the same
 /// shell and tool pids. The manager is the first target in the same RepoGroup that is listed in
 /// managers, or null if there is none.
 /// </summary>
 public void BeginClose(IReadOnlyList<TerminalSlotCloseTarget> targets,string operation,IReadOnlySet<string>? managers=null){lock(_gate){if(targets.Count==0||targets.Select(t=>t.Slot.Id).Distinct().Count()!=targets.Count)throw new InvalidOperationException("마감 대상을 확인해 주세요.");var next=new Dictionary<string,TerminalSlot>(_slots,StringComparer.OrdinalIgnoreCase);foreach(var target in targets){if(!next.TryGetValue(target.Slot.Id,out var slot)||slot.Kind!=TerminalSlotKind.Claude||slot.State!=TerminalSlotState.Running||slot.CloseOperationId!=null||slot.LaunchAttemptId!=null||!_sessions.Any(s=>s.TabId==slot.Id&&s.IsRunning&&s.PsPid==target.ShellPid&&s.ClaudePid==target.ToolPid))throw new InvalidOperationException("마감 대상이 바뀌었거나 이미 처리 중입니다: "+target.Slot.Name);var manager=targets.FirstOrDefault(t=>t.RepoGroup==target.RepoGroup&&(managers?.Contains(t.Slot.Id)??false))?.Slot.Id;next[slot.Id]=slot with{State=TerminalSlotState.Closing,CloseOperationId=operation,LastCloseId=operation,ClosePhase=TerminalSlotClosePhase.Documenting,CloseDocumented=false,CloseIntentUtc=null,CloseCompletedUtc=null,CloseDetail="문서화 요청 대기",Error=null,HandoffPath=target.Handoff,HandoffSessionId=target.SessionId,ClaudeSessionId=target.SessionId,WorkingDirectoryRelative=Path.GetRelativePath(target.RepoPath,target.WorkingDirectory),ShellPid=target.ShellPid,ShellStartedUtc=target.ShellStart,ToolPid=target.ToolPid,ToolStartedUtc=target.ToolStart,CloseManagerId=manager};}RequireCommit(next);_activeCloses.Add(operation);}Changed?.Invoke();}
 public void CloseProgress(string id,string operation,TerminalSlotClosePhase phase,string detail,bool documented){UpdateClose(id,operation,s=>s with{ClosePhase=phase,CloseDetail=detail,CloseDocumented=documented});}
 /// <summary>
 /// Exiting requires a documented close. The intent time stamped here is what CompleteClose later
 /// requires.
 /// </summary>
 public void PrepareCloseExit(string id,string operation){UpdateClose(id,operation,s=>s.CloseDocumented?s with{CloseIntentUtc=_clock(),ClosePhase=TerminalSlotClosePhase.Exiting,CloseDetail="Claude·셸 종료 확인 중"}:throw new InvalidOperationException("문서화 확인 없이 종료할 수 없습니다."));}
 /// <summary>
 /// Completes only with a recorded exit intent and processes that probe Dead; otherwise it throws
 /// and nothing is written.
 /// </summary>
 public void CompleteClose(string id,string operation){UpdateClose(id,operation,s=>s.CloseIntentUtc is {} intent&&_process(s)==SlotProcessEvidence.Dead?s with{State=TerminalSlotState.Stopped,CloseOperationId=null,CloseIntentUtc=null,ClosePhase=TerminalSlotClosePhase.Done,CloseCompletedUtc=_clock(),CloseDetail="문서화·정상 종료 완료",Error=null}:throw new InvalidOperationException("실제 프로세스 종료를 확인하지 못했습니다."));}
 /// <summary>
 /// The state falls back by evidence: Interrupted when the processes are dead, Running while a
 /// session still runs, otherwise Unknown.
 /// </summary>
 public void FailClose(string id,string operation,TerminalSlotClosePhase phase,string error){UpdateClose(id,operation,s=>s with{State=_process(s)==SlotProcessEvidence.Dead?TerminalSlotState.Interrupted:_sessions.Any(x=>x.TabId==id&&x.IsRunning)?TerminalSlotState.Running:TerminalSlotState.Unknown,CloseOperationId=null,CloseIntentUtc=null,ClosePhase=phase,CloseDetail=error,Error=error});}
 void UpdateClose(string id,string operation,Func<TerminalSlot,TerminalSlot> update){
  // The slot must still carry this operation id. An update that throws, or one that changes
  // nothing, writes nothing. The operation leaves _activeCloses once no slot carries it.
  var saved=false;lock(_gate){if(!_slots.TryGetValue(id,out var cur)||cur.CloseOperationId!=operation)throw new InvalidOperationException("마감 작업의 자리 연결이 바뀌었습니다.");var next=update(cur);if(next!=cur){var all=new Dictionary<string,TerminalSlot>(_slots,StringComparer.OrdinalIgnoreCase){[id]=next};RequireCommit(all);saved=true;if(!_slots.Values.Any(s=>s.CloseOperationId==operation))_activeCloses.Remove(operation);}}
  if(saved)Changed?.Invoke();
 }
 public void EnrichClaudeMetadata(IReadOnlyList<SessionCloseout.RunningAgent> agents){
  // Only running TerminalSlotKind.Claude slots whose tool pid matches a running session, whose
  // live start is within 1 second of the recorded start, and which have an agent with that pid are
  // updated. A transcript title is read only when the name isn't custom and the id or name
  // differs, and a found title makes the name custom.
  var changed=false;lock(_gate){if(_readOnly)return;var next=new Dictionary<string,TerminalSlot>(_slots,StringComparer.OrdinalIgnoreCase);foreach(var slot in _slots.Values.Where(s=>s.Kind==TerminalSlotKind.Claude&&s.ToolPid>0&&s.State==TerminalSlotState.Running))if(_sessions.Any(s=>s.TabId==slot.Id&&s.IsRunning&&s.ClaudePid==slot.ToolPid)&&slot.ToolStartedUtc is {} seenStart&&StartTime(slot.ToolPid) is {} live&&Math.Abs((live-seenStart).TotalSeconds)<1&&agents.FirstOrDefault(a=>a.Pid==slot.ToolPid) is {} agent){var repo=ResolveRepoPath(slot);string? title=null;if(!slot.HasCustomName&&(slot.ClaudeSessionId!=agent.SessionId||slot.Name!=agent.Name)){var transcript=SessionCloseout.FindTranscript(agent.SessionId);title=transcript==null?null:SessionCloseout.ReadCustomTitleFromFile(transcript);}next[slot.Id]=slot with{ClaudeSessionId=agent.SessionId,Name=slot.HasCustomName?slot.Name:SessionCloseout.OneLine(title??(string.IsNullOrWhiteSpace(agent.Name)?slot.Name:agent.Name)),HasCustomName=slot.HasCustomName||title!=null,WorktreeBranch=string.IsNullOrWhiteSpace(agent.Cwd)?slot.WorktreeBranch:TerminalSlotGitInfo.ReadBranch(agent.Cwd)??slot.WorktreeBranch,DesktopId=_sessions.FirstOrDefault(s=>s.TabId==slot.Id) is {} ownerSession?TerminalSlotPlacement.ReadConfirmedDesktop(slot,ownerSession)??slot.DesktopId:slot.DesktopId,WorkingDirectoryRelative=repo!=null&&!string.IsNullOrWhiteSpace(agent.Cwd)?Path.GetRelativePath(repo,agent.Cwd):slot.WorkingDirectoryRelative};}
   if(!Same(_slots,next))changed=Commit(next);
  }
  if(changed)Changed?.Invoke();
 }
 /// <summary>
 /// Returns a path only when exactly one distinct matching repo path exists, and null for none or
 /// several.
 /// </summary>
 public string? ResolveRepoPath(TerminalSlot slot){lock(_gate){var paths=_projects.Where(p=>p.Name.Equals(slot.ProjectName,StringComparison.OrdinalIgnoreCase)).SelectMany(p=>p.RepoPaths).Where(p=>TerminalSlotProjection.RepoName(p).Equals(slot.RepoKey,StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();return paths.Length==1?paths[0]:null;}}
 void RequireCommit(Dictionary<string,TerminalSlot> next){if(!Commit(next))throw new IOException(Error??"자리 저장에 실패했습니다.");}
 /// <summary>
 /// Writes to a uniquely named temp file, then replaces or moves it over the target, so the target
 /// is swapped whole rather than rewritten in place. State and phase changes are logged, and memory
 /// is updated only after the write. Any exception makes the store read-only, and the finally block
 /// removes a leftover temp file.
 /// </summary>
 bool Commit(Dictionary<string,TerminalSlot> next,HashSet<string>? detached=null){if(_readOnly)return false;string? temp=null;try{Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);temp=_path+"."+Guid.NewGuid().ToString("N")+".tmp";File.WriteAllText(temp,JsonSerializer.Serialize(new Document(1,next.Values.OrderBy(s=>s.Order).ToList(),(detached??_detached).ToList()),Json));if(File.Exists(_path))File.Replace(temp,_path,null);else File.Move(temp,_path);foreach(var slot in next.Values)if(!_slots.TryGetValue(slot.Id,out var old)||old.State!=slot.State||old.ClosePhase!=slot.ClosePhase)LogService.Log("TerminalSlots",$"slot={slot.Id} state={slot.State} close={slot.ClosePhase} operation={slot.LastCloseId}");_slots=next;if(detached!=null)_detached=detached;Error=null;return true;}catch(Exception e){_readOnly=true;Error="자리 저장에 실패해 추가 쓰기를 보류합니다: "+e.Message;return false;}finally{if(temp!=null&&File.Exists(temp))try{File.Delete(temp);}catch{}}}
 /// <summary>
 /// Exactly 8 hex digits in either case, which is the format Add generates.
 /// </summary>
 public static bool IsValidId(string id)=>Regex.IsMatch(id,"^[a-fA-F0-9]{8}$");
 static void Validate(TerminalSlot s){if(!IsValidId(s.Id)||string.IsNullOrWhiteSpace(s.ProjectName)||string.IsNullOrWhiteSpace(s.RepoKey)||string.IsNullOrWhiteSpace(s.Name)||s.Name.Any(char.IsControl)||!Enum.IsDefined(s.Kind)||!Enum.IsDefined(s.State)||!Enum.IsDefined(s.ClosePhase)||!Enum.IsDefined(s.StartMode)||!Enum.IsDefined(s.Interruption))throw new InvalidDataException("잘못된 터미널 자리 정보입니다.");}
 /// <summary>
 /// Compares records by value equality, so a rebuilt record with the same fields counts as
 /// unchanged.
 /// </summary>
 static bool Same(Dictionary<string,TerminalSlot> a,Dictionary<string,TerminalSlot> b)=>a.Count==b.Count&&a.All(kv=>b.TryGetValue(kv.Key,out var other)&&other==kv.Value);
 /// <summary>
 /// The kind comes from the session's kind tag; an "agent" tag falls back to title keywords. Any
 /// other tag gives ClaudeRc when the title starts with "Claude RC", otherwise Claude.
 /// </summary>
 public static TerminalSlotKind InferKind(TerminalSession s)=>s.Kind switch{"codex"=>TerminalSlotKind.Codex,"celldev"=>TerminalSlotKind.CellDev,"rc" or "claude-rc"=>TerminalSlotKind.ClaudeRc,"agent"=>s.BaseTitle.Contains("Codex",StringComparison.OrdinalIgnoreCase)?TerminalSlotKind.Codex:s.BaseTitle.Contains("CellDev",StringComparison.OrdinalIgnoreCase)?TerminalSlotKind.CellDev:TerminalSlotKind.UnknownAgent,_=>s.BaseTitle.StartsWith("Claude RC",StringComparison.OrdinalIgnoreCase)?TerminalSlotKind.ClaudeRc:TerminalSlotKind.Claude};
 /// <summary>
 /// For example, repo "my.repo" gives "ixronex-my-repo". A non-empty GUID desktop adds "-" and its
 /// first 6 hex digits.
 /// </summary>
 public static string? DefaultGroup(string repo,string? desktop)=>"ixronex-"+Regex.Replace(repo,"[^\\w-]","-").Trim('-')+(Guid.TryParse(desktop,out var d)&&d!=Guid.Empty?"-"+d.ToString("N")[..6]:"");
 /// <summary>
 /// Returns null when the process is gone or its start time can't be read.
 /// </summary>
 static DateTime? StartTime(int pid){try{using var p=Process.GetProcessById(pid);return p.StartTime.ToUniversalTime();}catch{return null;}}
 public static SlotProcessEvidence ProbeProcess(TerminalSlot slot){
  // A launch whose receipt is unconfirmed can't be judged.
  if(TerminalSlotLaunchReceipt.IsUnconfirmed(slot))return SlotProcessEvidence.Unknown;
  // With no pids, a slot counts as dead only in Stopped, Idle or Failed.
  if(slot.ShellPid<=0&&slot.ToolPid<=0)return slot.State is TerminalSlotState.Stopped or TerminalSlotState.Idle or TerminalSlotState.Failed?SlotProcessEvidence.Dead:SlotProcessEvidence.Unknown;
  // A pid counts as alive only if it is running and its start time is within 1 second of the
  // recorded start, or no start was recorded. ArgumentException means no such process. Other
  // errors give Unknown. For example, a reused shell pid plus a missing tool pid gives Dead.
  var unknown=false;foreach(var (pid,startedUtc) in new[]{(slot.ShellPid,slot.ShellStartedUtc),(slot.ToolPid,slot.ToolStartedUtc)})if(pid>0)try{using var process=Process.GetProcessById(pid);if(process.HasExited)continue;if(startedUtc==null||Math.Abs((process.StartTime.ToUniversalTime()-startedUtc.Value).TotalSeconds)<1)return SlotProcessEvidence.Alive;}catch(ArgumentException){}catch{unknown=true;}return unknown?SlotProcessEvidence.Unknown:SlotProcessEvidence.Dead;
 }
 /// <summary>
 /// Enums are stored as names, so reading back relies on the enum member names.
 /// </summary>
 static readonly JsonSerializerOptions Json=new(){WriteIndented=true,Converters={new JsonStringEnumConverter()}};
 /// <summary>
 /// File shape checked by the constructor; a missing Detached list reads as empty.
 /// </summary>
 sealed record Document(int Version,List<TerminalSlot> Slots,List<string>? Detached=null);
}
