/*
 * Launches the agent process for a terminal slot through a pluggable backend and records the
 * outcome in the slot store. OpenAsync first looks for a live eligible tab for the slot; if one
 * exists it activates it or refuses. Otherwise it validates settings, reserves a launch, then
 * starts, waits for the connection and verifies the session under one time limit. Failures come
 * back as a result message instead of an exception, and any reservation is closed with
 * FinishLaunch.
 */
namespace Ixronex.Services;

using System.Collections.Immutable;
using Models;

public sealed record TerminalSlotStartOptions(
 TerminalSlotStartMode Mode = TerminalSlotStartMode.NewConversation,
 string? SessionId = null,
 string? Prompt = null,
 TerminalSlot? Expected = null)
{ public string? VerifiedBranch { get; init; } public string? HandoffSessionId { get; init; } }

public sealed record TerminalSlotLaunchVerification(string? Error = null, string? SessionId = null);

public interface ITerminalSlotLaunchBackend
{
 Task StartAsync(TerminalSlot slot,string repoPath,string directory,CancellationToken token);
 /// <summary>
 /// Only new conversations are handled by default; other modes get a faulted task, so a backend
 /// that restores conversations must override this overload.
 /// </summary>
 Task StartAsync(TerminalSlot slot,string repo,string directory,TerminalSlotStartOptions options,CancellationToken token)=>
  options.Mode==TerminalSlotStartMode.NewConversation
   ? StartAsync(slot,repo,directory,token)
   : Task.FromException(new NotSupportedException("이 실행 백엔드는 대화 복원을 지원하지 않습니다."));
 Task<string?> AwaitConnectionAsync(TerminalSlot slot,AllTerminalStore source,CancellationToken token);
 /// <summary>
 /// By default a new conversation passes with no session id, while every other mode reports an
 /// error.
 /// </summary>
 Task<TerminalSlotLaunchVerification> VerifySessionAsync(TerminalSlot slot,AllTerminalStore source,
  TerminalSlotStartOptions options,CancellationToken token)=>
  Task.FromResult(new TerminalSlotLaunchVerification(options.Mode==TerminalSlotStartMode.NewConversation
   ? null : "실제 대화 연결 확인을 지원하지 않습니다."));
}

public sealed class TerminalSlotLauncher(TerminalSlotStore slots,AllTerminalStore source,
 ITerminalSlotLaunchBackend backend)
{
 public async Task<TerminalActivationResult> OpenAsync(string id,bool explicitNewConversation=false,
  CancellationToken token=default,TerminalSlotStartOptions? options=null)
 {
  options ??= new();
  var existing=source.Current.FirstOrDefault(s=>s.TabId==id&&TerminalSlotProjection.IsEligible(s));
  var current=slots.Current.FirstOrDefault(s=>s.Id==id);
  // An existing tab is reused unless the slot is Stopped and the process probe reports Dead; in
  // that case the tab counts as stale and a fresh launch goes ahead.
  if(existing!=null && !(current?.State==TerminalSlotState.Stopped
    &&TerminalSlotStore.ProbeProcess(current)==SlotProcessEvidence.Dead))return options.Mode==TerminalSlotStartMode.NewConversation
   ?await TerminalSlotActivation.ActivateAsync(existing,source,token)
   :new(false,"이미 실행 중인 자리입니다. 추가 생성하지 않았습니다.");
  TerminalSlot? reserved=null; string? error=null;string? verifiedSession=null;
  try
  {
   token.ThrowIfCancellationRequested();
   TerminalSlot slot=slots.Current.FirstOrDefault(s=>s.Id==id)??throw new InvalidOperationException("자리가 없습니다.");
   string repo=slots.ResolveRepoPath(slot)??throw new InvalidOperationException("프로젝트와 레포 경로를 확인해 주세요.");
   string directory=ResolveDirectory(slot,repo);
   // The reservation is made only after the directory checks pass, so invalid settings never leave
   // a reservation behind.
   reserved=slots.ReserveLaunch(id,explicitNewConversation,options);
   using var limit=CancellationTokenSource.CreateLinkedTokenSource(token);
   // The 30 seconds cover start, connection and verification together, and caller cancellation
   // also flows through the linked token.
   limit.CancelAfter(TimeSpan.FromSeconds(30));
   await backend.StartAsync(reserved,repo,directory,options,limit.Token);
   error=await backend.AwaitConnectionAsync(reserved,source,limit.Token);
   if(error==null)
   {
    var verification=await backend.VerifySessionAsync(reserved,source,options,limit.Token);
    error=verification.Error;verifiedSession=verification.SessionId;
    // Restore modes need the verified id to match the requested one, ignoring case, and an error
    // from the backend takes precedence.
    if(options.Mode!=TerminalSlotStartMode.NewConversation
     &&!string.Equals(verifiedSession,options.SessionId,StringComparison.OrdinalIgnoreCase)
     &&error==null)error="실제 대화 ID가 요청과 일치하지 않습니다. 열린 터미널을 확인해 주세요.";
   }
  }
  catch(OperationCanceledException)
  {error="시작 확인이 취소되거나 제한 시간을 넘었습니다. 살아 있는 탭을 확인한 뒤 다시 시도해 주세요.";}
  catch(Exception ex){error=ex.Message;}
  finally {if(reserved!=null)try{slots.FinishLaunch(id,reserved.LaunchAttemptId,error,verifiedSession);}
    catch(Exception cleanup){error="실행 결과를 저장하지 못했습니다: "+cleanup.Message;
     LogService.Error("TerminalSlots.FinishLaunch",cleanup);}}
  return new(error==null,error??"");
 }
 public static string ResolveDirectory(TerminalSlot slot,string repo)
 {
  if(slot.Kind==TerminalSlotKind.UnknownAgent)throw new InvalidOperationException(
   "도구 종류를 자리 설정에서 선택해 주세요.");
  if(string.IsNullOrWhiteSpace(slot.WorkingDirectoryRelative))throw new InvalidOperationException(
   "작업 폴더가 미확인입니다. 자리 설정에서 확인해 주세요.");
  // Relative paths are resolved against the repo and normalized: repo C:\r with relative "src"
  // gives C:\r\src.
  string full=Path.GetFullPath(Path.Combine(repo,slot.WorkingDirectoryRelative));
  if(!Directory.Exists(full))throw new DirectoryNotFoundException("작업 폴더 또는 worktree가 없습니다: "+full);
  if(full.Contains(';'))throw new InvalidOperationException("현재 터미널 실행 경로에는 세미콜론을 사용할 수 없습니다.");
  if(!Guid.TryParse(slot.DesktopId,out var desktop)||desktop==Guid.Empty)throw new InvalidOperationException(
   "대상 데스크탑을 자리 설정에서 선택해 주세요.");
  // The window group must be 1 to 100 word characters or hyphens.
  if(!System.Text.RegularExpressions.Regex.IsMatch(slot.WindowGroup,@"^[\w-]{1,100}$"))throw new InvalidOperationException(
   "창 묶음은 문자·숫자·밑줄·하이픈으로 지정해 주세요.");
  return full;
}
}
