using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixronex.Services;

/// <summary>
///     터미널 세션별 메모 — SessionKey를 키로 메모·프로젝트·제목 상태 히스토리를 보관한다.
///     SessionKey = 탭 제목에서 상태 이모지(✳·✋·숫자·공백)를 떼어낸 뒤 앞뒤 공백을 다듬은 값
///                  (TerminalMonitorService.GetBaseTitle) → 같은 대화가 이모지만 유지하면 블록·꼬리·
///                  메모가 그대로 따라붙고, /rename 등으로 의미 있게 바꾸면 새 세션으로 잡힌다.
///                  탭 ordinal·창 HWND는 WT 재기동 시 바뀌므로 키에 쓰지 않는다.
///     저장: %LOCALAPPDATA%\Ixronex\terminal_notes.json — 사용자가 직접 쓴 메모(note)는 소중히 보관한다.
///     메모가 없고 90일 넘게 갱신되지 않은 세션은 불러올 때 정리한다.
/// </summary>
public class TerminalMemoService
{
	private static readonly string s_defaultPath = System.IO.Path.Combine(
		System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
		"Ixronex", "terminal_notes.json");

	private static readonly Lazy<TerminalMemoService> s_shared = new(() => new(null));

	private static readonly JsonSerializerOptions s_jso = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

	/// <summary>
	///     앱 전체가 공유하는 단일 인스턴스 — 블록 뷰·트레이가 같은 데이터(_sessions)를 읽고 쓰게 해서,
	///     메모를 수정하면 블록 zone 윈도우에 바로 반영되도록 한다(각자 로드해두면 한쪽 수정이 다른 쪽에 안 보임).
	/// </summary>
	public static TerminalMemoService Shared => s_shared.Value;

	// 여러 스레드(상태 감지·메모 UI)가 _sessions 딕셔너리를 갈아 끼우는 순간(TryLoad)과
	// 순회(Save의 ToList·EnsureSession)가 겹치면 InvalidOperationException이 난다.
	// 모든 _sessions 접근을 이 잠금으로 직렬화해 둔다 — TryLoad·Save는 호출부가 잡은 락 안에서만 부른다.
	private readonly object _lock = new();
	private const int LoadAttempts = 5;
	private static readonly TimeSpan LoadRetryDelay = TimeSpan.FromMilliseconds(100);
	private Dictionary<string, TerminalMemo> _sessions = new();
	private readonly string _path;
	private readonly Dictionary<string, string> _prevStates = new(); // 세션별 직전 상태(변화 감지용)

	// _loaded = 디스크 상태를 성공적으로 읽어 들였는지. 읽기에 실패(잠금 경합·파싱 오류)하면
	// false 로 남고, 그 상태에서 Save() 가 빈(또는 불완전한) _sessions 를 디스크에 덮어쓰면 지금까지
	// 모은 메모가 통째로 유실된다. _loaded 가 false 인 채로 Save() 가 호출되면 재시도 로드를 한 번 하고
	// 그래도 실패하면 저장을 보류한다(빈 맵으로 덮어쓰지 않음).
	private bool _loaded;

	/// <summary>경로는 테스트에서 임시 파일을 주입하기 위한 옵션 — 기본은 %LOCALAPPDATA%\Ixronex\terminal_notes.json.</summary>
	public TerminalMemoService(string? path = null)
	{
		_path = path ?? s_defaultPath;
		// Load runs under the lock, so Shared's lazy first use already has the file read or
		// _loaded left false.
		lock ( _lock )
			TryLoad();
	}

	public bool IsLoaded { get { lock ( _lock ) return _loaded; } }

	/// <summary>해당 세션의 현재 메모 — 없으면 빈 문자열.</summary>
	public string GetNote(string sessionKey)
	{
		lock ( _lock )
			return _sessions.TryGetValue(sessionKey, out TerminalMemo? s) ? s.CurrentNote : "";
	}

	public TerminalMemo? GetSession(string sessionKey)
	{
		lock ( _lock )
			return _sessions.TryGetValue(sessionKey, out TerminalMemo? s) ? s : null;
	}

	/// <summary>메모가 있는 세션 개수 — 팝업 진단용.</summary>
	public int NoteCount { get { lock ( _lock ) return _sessions.Values.Count(s => !string.IsNullOrWhiteSpace(s.CurrentNote)); } }

	public void SetNote(string sessionKey, string note)
	{
		string savedNote;
		lock ( _lock )
		{
			TerminalMemo session = EnsureSession(sessionKey);
			// The note is trimmed before saving, so a note of only whitespace is stored as empty
			// and the log reports a deletion.
			session.CurrentNote = note.Trim();
			session.UpdatedAtUtc = DateTime.UtcNow;
			savedNote = session.CurrentNote;
			Save();
		}

		// The log call sits outside the lock so logging does not hold up other threads.
		LogService.Log("TerminalMemo", $"메모 {( string.IsNullOrEmpty(savedNote) ? "삭제" : "저장" )}: {sessionKey}");
	}

	/// <summary>
	///     폴링에서 현재 Tab 목록으로 메모 리스트를 갱신. Tab.Title은 GetBaseTitle로 정제해 키로 매칭.
	///     세션별 제목 상태 전이(+프로젝트)를 히스토리에 적재한다 — 미해결 작업 감사 분석의 근거 데이터.
	/// </summary>
	public void UpdateFromTabs(IReadOnlyList<TerminalTab> tabs)
	{
		lock ( _lock )
		{
			bool dirty = false;
			DateTime now = DateTime.UtcNow;
			foreach ( TerminalTab tab in tabs )
			{
				var key = TerminalMonitorService.GetBaseTitle(tab.Title);
				var state = tab.ClaudeState switch
				{
					ClaudeTabState.Working => "working",
					ClaudeTabState.Done => "done",
					ClaudeTabState.Asking => "asking",
					ClaudeTabState.Compacting => "compacting",
					_ => "idle"
				};
				TerminalMemo session = EnsureSession(key, tab.Project, now);
				// An empty project from a tab never clears a stored one, and only a real change
				// marks the file for saving.
				if ( !string.IsNullOrEmpty(tab.Project) && session.Project != tab.Project )
				{
					session.Project = tab.Project; // 감사 분석에서 레포별 집계하게 제목에서 추출해 보관
					dirty = true;
				}

				// 이력은 "변할 때만" 기록(끝난 세션이 폴링마다 같은 상태를 계속 쌓지 않게) — 감사 분석이
				// 보는 건 상태 "전이"라 변화점만 남기면 정보량은 그대로고 파일만 작아진다.
				_prevStates.TryGetValue(key, out string? prev);
				// The first poll after startup always records an event, because _prevStates is
				// held only in memory and starts empty.
				if ( prev != state )
				{
					session.TitleHistory.Add(new TerminalTitleEvent { AtUtc = now, Title = tab.Title, State = state });
					session.UpdatedAtUtc = now;
					_prevStates[key] = state;
					dirty = true;
				}
			}

			// Polls that change nothing skip the disk write entirely.
			if ( dirty )
				Save();
		}
	}

	private TerminalMemo EnsureSession(string key, string project = "", DateTime? firstSeen = null)
	{
		if ( !_sessions.TryGetValue(key, out TerminalMemo? s) )
		{
			// Both timestamps share one value so a new session starts with FirstSeen equal to
			// Updated; UpdateFromTabs passes the poll time so every session in one pass gets the
			// same stamp.
			s = new TerminalMemo { SessionKey = key, Project = project, FirstSeenAtUtc = firstSeen ?? DateTime.UtcNow, UpdatedAtUtc = firstSeen ?? DateTime.UtcNow };
			_sessions[key] = s;
		}
		return s;
	}

	private void TryLoad()
	{
		if ( !File.Exists(_path) )
		{
			_loaded = true;
			return;
		}

		for ( int attempt = 1; attempt <= LoadAttempts; attempt++ )
		{
			try
			{
				var list = JsonSerializer.Deserialize<List<TerminalMemo>>(File.ReadAllText(_path), s_jso) ?? [];
				// A session is dropped on load only when it has no note and its UpdatedAtUtc is
				// older than 90 days; a session with a note is always kept.
				var cutoff = DateTime.UtcNow.AddDays(-90);
				// GroupBy 후 Last: 한 파일에 같은 키 세션이 둘 섞여 있어도 마지막 것을 쓴다.
				var loaded = list.Where(s => !string.IsNullOrEmpty(s.CurrentNote) || s.UpdatedAtUtc > cutoff)
					.GroupBy(s => s.SessionKey).ToDictionary(g => g.Key, g => g.Last());

				// 로드 전에 메모리에 이미 쌓인 세션을 디스크 내용에 합친다 — 이력은 이어 붙이고,
				// 메모는 더 최근에 갱신된 쪽을 남긴다.
				foreach ( (string key, TerminalMemo session) in _sessions )
				{
					if ( !loaded.TryGetValue(key, out TerminalMemo? existing) )
					{
						loaded[key] = session;
					}
					else
					{
						existing.TitleHistory.AddRange(session.TitleHistory);
						if ( session.UpdatedAtUtc > existing.UpdatedAtUtc )
						{
							existing.CurrentNote = session.CurrentNote;
							existing.UpdatedAtUtc = session.UpdatedAtUtc;
						}

						if ( !string.IsNullOrEmpty(session.Project) ) existing.Project = session.Project;
					}
				}

				// Only reached after a full successful read, so a failed attempt leaves the
				// in-memory map and _loaded unchanged.
				_sessions = loaded;
				_loaded = true;
				if ( attempt > 1 )
					LogService.Log("TerminalMemo", $"불러오기 성공 (시도 {attempt}회)");
				break;
			}
			catch ( IOException ) when ( attempt < LoadAttempts )
			{
				// 잠금 경합: 무시하고 _loaded = false 로 빠져나가면 이후 저장이 보류되므로 여기서 몇 번 버틴다.
				Thread.Sleep(LoadRetryDelay);
			}
			catch ( Exception ex )
			{
				// Any failure except a lock conflict on an early attempt stops retrying and leaves
				// _loaded false, so later saves are held back.
				LogService.Error("TerminalMemoService.Load", ex);
				break;
			}
		}
	}

	private void Save()
	{
		// Writing before a successful load would replace the disk file with only this run's
		// sessions, so one more load is tried first and the save is skipped if it still fails.
		if ( !_loaded )
		{
			TryLoad();
			if ( !_loaded )
			{
				// 디스크에서 아직 읽지 못한 상태 — 지금 이 빈(또는 불완전한) 맵을 덮어쓰면
				// 이 세션 전까지 모은 메모 전부가 유실되는 자리. 저장을 보류한다 — 다음 저장 시도에서
				// 로드가 성공하면 그때 합쳐서 저장된다.
				LogService.LogOnChange("TerminalMemo", "save-held", "저장 보류 — 아직 파일을 읽지 못해 덮어쓰지 않음");
				return;
			}
		}

		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
			var json = JsonSerializer.Serialize(_sessions.Values.ToList(), s_jso);
			// atomic write-then-rename — 입력 중 비정상 종료/WT 충돌 시에도 파일이 중간 상태로 남지 않음
			var tmpPath = _path + ".tmp";
			File.WriteAllText(tmpPath, json);
			// Replacing in one move means readers see either the old file or the full new one,
			// never a half-written JSON; the .tmp file is overwritten on every save.
			File.Move(tmpPath, _path, overwrite: true);
		}
		catch ( Exception ex )
		{
			LogService.Error("TerminalMemoService.Save", ex);
		}
	}
}
