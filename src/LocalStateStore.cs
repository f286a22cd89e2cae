/*
 * Keeps agent session state in one JSON file that several processes share: session snapshots, a
 * tracker of turn and call counters for each session, and the notification signature last pushed
 * for each session. Every public read or update first takes an in-process monitor and then an
 * exclusive lock file. It reads the file, or starts from empty state if the file is missing or
 * unreadable, prunes sessions by per-state TTL, changes the state, and writes the whole file back.
 * ApplyEvent turns a hook event into a snapshot with a derived event id. It pushes a notification
 * only when the state|key|eventId signature differs from the one stored for that session.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VibeLink.Windows;

internal sealed class LocalStateStore
{
    /// <summary>
    /// Property names are matched case-insensitively when reading, and null properties are left out
    /// of the written file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// These are the only states that can raise a notification. Recording any other state clears
    /// the session's signature, so a later return to one of these states can notify again.
    /// </summary>
    private static readonly HashSet<string> PushStates = ["done", "attention", "permission", "blocked"];
    /// <summary>
    /// Working, idle and unknown states live for 24 hours. Done sessions expire after 5 minutes,
    /// attention and permission after 30 minutes, and blocked or error after 1 hour.
    /// </summary>
    private const int SessionTtlSeconds = 86400;
    private const int DoneSessionTtlSeconds = 300;
    private const int AttentionSessionTtlSeconds = 1800;
    private const int PermissionSessionTtlSeconds = 1800;
    private const int BlockedSessionTtlSeconds = 3600;
    /// <summary>
    /// Snapshot drops the stored notification once it is more than 600 seconds old.
    /// </summary>
    private const int NotificationTtlSeconds = 600;

    private readonly VibeLinkConfig _config;
    /// <summary>
    /// The monitor is static, so threads in one process using any store instance queue here before
    /// they contend for the lock file.
    /// </summary>
    private static readonly object ProcessLock = new();

    public LocalStateStore(VibeLinkConfig config)
    {
        _config = config;
    }

    public string StateDirectory => _config.EffectiveStateDirectory;
    public string StatePath => Path.Combine(StateDirectory, "state.json");
    private string LockPath => Path.Combine(StateDirectory, "state.lock");

    /// <summary>
    /// Goes through Snapshot, so reading also prunes and rewrites the file. Sessions come back
    /// newest first.
    /// </summary>
    public IReadOnlyList<SessionSnapshot> ReadSessions()
    {
        return Snapshot().Sessions.Values
            .OrderByDescending(session => session.UpdatedAt)
            .ToArray();
    }

    /// <summary>
    /// The order matters. Pruning runs before identity completion so that expired sessions cannot
    /// act as fallbacks. The tracker for the incoming key survives pruning even when it has no
    /// session yet. The event id is derived after the key may have been rewritten, so counters land
    /// on the final key.
    /// </summary>
    public StateTransition ApplyEvent(HookEvent hookEvent)
    {
        using var stateLock = AcquireLock();
        var state = ReadStateFile();
        var sessions = state.Sessions;
        var now = NowSeconds();
        PruneSessions(sessions, now);
        PruneNotificationSignatures(state.NotificationSignatures, sessions);
        PruneTrackers(state.Trackers, sessions, hookEvent);
        hookEvent = CompleteSessionIdentity(hookEvent, sessions);
        var eventId = AssignEventId(hookEvent, state.Trackers);

        if (hookEvent.ClearsSession)
        {
            // A clearing event removes the tracker as well, so a later event for this key restarts
            // turn and call numbering.
            sessions.Remove(hookEvent.SessionKey);
            state.NotificationSignatures.Remove(hookEvent.SessionKey);
            state.Trackers.Remove(hookEvent.SessionKey);
        }
        else if (hookEvent.State == "idle")
        {
            // Idle removes the session and its signature but keeps the tracker, so numbering
            // continues if the session comes back.
            sessions.Remove(hookEvent.SessionKey);
            state.NotificationSignatures.Remove(hookEvent.SessionKey);
        }
        else
        {
            // existing is null for a new key. It then feeds the null checks in ShouldRecordEvent
            // and the timestamp logic.
            sessions.TryGetValue(hookEvent.SessionKey, out var existing);
            if (ShouldRecordEvent(hookEvent, existing))
            {
                var metadata = NotificationMetadata.From(hookEvent.Agent, hookEvent.SessionId, hookEvent.Payload);
                // The fallback is the newest session of the same agent family. It fills in a
                // missing session id, workspace, context percent or thread name.
                var fallback = FindFallbackSession(hookEvent, sessions);
                // Each field takes the event's value first, then the existing snapshot's, then the
                // fallback's. A missing message is built from the tool name and compacted tool
                // input.
                sessions[hookEvent.SessionKey] = new SessionSnapshot
                {
                    Key = hookEvent.SessionKey,
                    Agent = hookEvent.Agent,
                    State = hookEvent.State,
                    EventName = hookEvent.EventName,
                    SessionId = hookEvent.SessionId ?? fallback?.SessionId,
                    Workspace = hookEvent.Workspace ?? fallback?.Workspace,
                    Message = hookEvent.Message ?? MessageFromToolPayload(hookEvent.Payload),
                    ContextPercent = metadata.ContextPercent ?? existing?.ContextPercent ?? fallback?.ContextPercent,
                    UpdatedAt = StableNotificationTimestamp(existing, fallback, hookEvent, eventId, now),
                    EventId = eventId,
                    ThreadName = metadata.ThreadName ?? existing?.ThreadName ?? fallback?.ThreadName
                };

                // If the signature stayed in place, a later push state with the same event id
                // would compare equal and would not notify.
                if (!PushStates.Contains(hookEvent.State))
                {
                    state.NotificationSignatures.Remove(hookEvent.SessionKey);
                }
            }
        }

        // Example: two Stop events with id codex:abc:T1:C0:Stop both give the signature
        // done|codex:abc|codex:abc:T1:C0:Stop, so only the first is pushed.
        var (sessionKey, session) = EventNotificationSession(hookEvent, sessions);
        var signature = NotificationSignature(session?.State, sessionKey, session);
        var shouldPush = session != null
            && signature != null
            && sessionKey != null
            && !state.NotificationSignatures.GetValueOrDefault(sessionKey, string.Empty).Equals(signature, StringComparison.Ordinal);

        if (shouldPush)
        {
            // The signature is stored so that a repeat is suppressed. The notification record is
            // what Snapshot later returns until it expires.
            state.NotificationSignatures[sessionKey!] = signature!;
            state.Notification = StoredNotification.From(signature!, sessionKey!, session!, now);
        }

        state.UpdatedAt = now;
        WriteStateFile(state);
        // The result gets its own dictionary holding the same snapshot objects, so changes to that
        // dictionary do not reach the saved state.
        return new StateTransition(shouldPush, sessionKey, session, new Dictionary<string, SessionSnapshot>(sessions));
    }

    /// <summary>
    /// Writes the pruned state back even on a pure read, so expired entries disappear from the file
    /// as well.
    /// </summary>
    public StateSnapshot Snapshot()
    {
        using var stateLock = AcquireLock();
        var state = ReadStateFile();
        var now = NowSeconds();
        PruneSessions(state.Sessions, now);
        PruneNotificationSignatures(state.NotificationSignatures, state.Sessions);
        if (state.Notification != null && now - state.Notification.CreatedAt > NotificationTtlSeconds)
        {
            state.Notification = null;
        }

        WriteStateFile(state);
        return new StateSnapshot
        {
            Sessions = state.Sessions,
            Notification = state.Notification
        };
    }

    /// <summary>
    /// Replaces the file with empty state, which resets every session, tracker and signature.
    /// </summary>
    public void Clear()
    {
        using var stateLock = AcquireLock();
        WriteStateFile(new LocalStateFile());
    }

    /// <summary>
    /// Builds a snapshot without storing it. Unknown states normalize to idle, and the event id
    /// follows the same agent:session:T:C:event layout that AssignEventId produces.
    /// </summary>
    public SessionSnapshot CreateDebugSession(string state = "attention")
    {
        var now = NowSeconds();
        var normalized = NormalizeState(state);
        return new SessionSnapshot
        {
            Key = "codex:debug",
            Agent = "Codex",
            State = normalized,
            EventName = "Debug",
            SessionId = "debug",
            ThreadName = "测试会话",
            Workspace = Environment.CurrentDirectory,
            Message = $"测试状态：{StateDisplayText(normalized)}",
            ContextPercent = null,
            UpdatedAt = now,
            EventId = $"codex:debug:T0:C0:Debug:{(long)now}"
        };
    }

    /// <summary>
    /// Error shares its display text with blocked. Any other value gets the final fallback text.
    /// </summary>
    public static string StateDisplayText(string state)
    {
        return state switch
        {
            "permission" => "等待授权",
            "blocked" or "error" => "出错",
            "attention" => "等待处理",
            "working" => "运行中",
            "done" => "完成",
            "idle" => "空闲",
            _ => "未知"
        };
    }

    /// <summary>
    /// Enters the monitor and then opens the lock file exclusively. On an IOException before the
    /// 2-second deadline it releases the monitor, sleeps 25 ms and retries. After the deadline the
    /// filter fails, so the general catch releases the monitor and rethrows. A successful call
    /// returns a StateLock that owns both the monitor and the file.
    /// </summary>
    private StateLock AcquireLock()
    {
        Directory.CreateDirectory(StateDirectory);
        var deadline = DateTimeOffset.UtcNow.AddSeconds(2);
        while (true)
        {
            try
            {
                Monitor.Enter(ProcessLock);
                // FileShare.None makes this open fail while any other handle to the lock file is
                // open, including one from another process.
                var stream = new FileStream(LockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                return new StateLock(stream);
            }
            catch (IOException) when (DateTimeOffset.UtcNow < deadline)
            {
                if (Monitor.IsEntered(ProcessLock))
                {
                    Monitor.Exit(ProcessLock);
                }

                Thread.Sleep(25);
            }
            catch
            {
                if (Monitor.IsEntered(ProcessLock))
                {
                    Monitor.Exit(ProcessLock);
                }

                throw;
            }
        }
    }

    /// <summary>
    /// Any failure, including malformed JSON, gives empty state, so the next write replaces an
    /// unreadable file.
    /// </summary>
    private LocalStateFile ReadStateFile()
    {
        try
        {
            if (!File.Exists(StatePath))
            {
                return new LocalStateFile();
            }

            var decoded = JsonSerializer.Deserialize<LocalStateFile>(File.ReadAllText(StatePath), JsonOptions)
                          ?? new LocalStateFile();

            // The dictionary key is treated as the source of truth and overwrites each snapshot's
            // Key.
            foreach (var pair in decoded.Sessions)
            {
                pair.Value.Key = pair.Key;
            }

            return decoded;
        }
        catch
        {
            return new LocalStateFile();
        }
    }

    private void WriteStateFile(LocalStateFile state)
    {
        Directory.CreateDirectory(StateDirectory);
        File.WriteAllText(StatePath, JsonSerializer.Serialize(state, JsonOptions));
    }

    /// <summary>
    /// Creates the session's tracker on first use. Example: agent "Claude Code", session "abc-123",
    /// turn 2, call 3 and PreToolUse give claude:abc-123:T2:C3:PreToolUse. The session part falls
    /// back to the id parsed from the key, and then to the key itself.
    /// </summary>
    private static string AssignEventId(HookEvent hookEvent, Dictionary<string, TrackerState> trackers)
    {
        if (!trackers.TryGetValue(hookEvent.SessionKey, out var tracker))
        {
            tracker = new TrackerState();
            trackers[hookEvent.SessionKey] = tracker;
        }

        var turnKey = TurnKey(hookEvent, tracker);
        var callKey = CallKey(hookEvent, tracker);
        var rawSession = hookEvent.SessionId ?? SessionIdFromKey(hookEvent.SessionKey) ?? hookEvent.SessionKey;
        var shortSession = ShortId(rawSession);
        var agent = hookEvent.Agent.ToLowerInvariant().Replace(" code", "").Replace(" ", "-");
        return $"{agent}:{shortSession}:T{turnKey}:C{callKey}:{hookEvent.EventName}";
    }

    /// <summary>
    /// Applies only to permission events that have no session id. It borrows the fallback session's
    /// id and rebuilds the key as claude:&lt;id&gt; or codex:&lt;id&gt;, so the request lands on
    /// the existing session. Any agent name without "claude" maps to codex.
    /// </summary>
    private static HookEvent CompleteSessionIdentity(HookEvent hookEvent, Dictionary<string, SessionSnapshot> sessions)
    {
        if (!string.IsNullOrWhiteSpace(hookEvent.SessionId) || hookEvent.State != "permission")
        {
            return hookEvent;
        }

        var fallback = FindFallbackSession(hookEvent, sessions);
        if (fallback == null || string.IsNullOrWhiteSpace(fallback.SessionId))
        {
            return hookEvent;
        }

        var agent = hookEvent.Agent.Contains("claude", StringComparison.OrdinalIgnoreCase)
            ? "claude"
            : "codex";
        return hookEvent.WithSessionIdentity(
            agent + ":" + fallback.SessionId,
            fallback.SessionId,
            hookEvent.Workspace ?? fallback.Workspace);
    }

    /// <summary>
    /// Candidates are sessions of the same agent family that have a session id, newest first. The
    /// first candidate whose workspace matches wins, or simply the newest when the event has no
    /// workspace. Otherwise a fallback is returned only when there is exactly one candidate, so two
    /// sessions in other workspaces give null.
    /// </summary>
    private static SessionSnapshot? FindFallbackSession(HookEvent hookEvent, Dictionary<string, SessionSnapshot> sessions)
    {
        var candidates = sessions.Values
            .Where(session => SameAgent(session.Agent, hookEvent.Agent))
            .Where(session => !string.IsNullOrWhiteSpace(session.SessionId))
            .OrderByDescending(session => session.UpdatedAt)
            .ToArray();

        var workspaceMatch = candidates.FirstOrDefault(session =>
            SameWorkspace(session.Workspace, hookEvent.Workspace)
            || string.IsNullOrWhiteSpace(hookEvent.Workspace));

        if (workspaceMatch != null)
        {
            return workspaceMatch;
        }

        return candidates.Length == 1 ? candidates[0] : null;
    }

    /// <summary>
    /// An explicit turn id wins and becomes the current turn, and counters and pending tools are
    /// left unchanged even on UserPromptSubmit. Without one, UserPromptSubmit starts a new turn and
    /// resets the call counter and pending tools. Other events reuse the current turn, or start at
    /// 1 on a fresh tracker.
    /// </summary>
    private static string TurnKey(HookEvent hookEvent, TrackerState tracker)
    {
        var turn = JsonPayloadReader.FindNestedString(hookEvent.Payload, "turn_id", "turnId");
        if (!string.IsNullOrWhiteSpace(turn))
        {
            var value = ShortId(turn);
            tracker.CurrentTurnId = value;
            return value;
        }

        if (hookEvent.EventName == "UserPromptSubmit")
        {
            tracker.TurnSeq++;
            tracker.CallSeq = 0;
            tracker.CurrentTurnId = tracker.TurnSeq.ToString();
            tracker.PendingTools.Clear();
            return tracker.CurrentTurnId;
        }

        if (!string.IsNullOrWhiteSpace(tracker.CurrentTurnId))
        {
            return tracker.CurrentTurnId;
        }

        tracker.TurnSeq = Math.Max(tracker.TurnSeq, 1);
        tracker.CurrentTurnId = tracker.TurnSeq.ToString();
        return tracker.CurrentTurnId;
    }

    /// <summary>
    /// Lifecycle events always use call key 0. Tool events share one key between PreToolUse and the
    /// matching PostToolUse. Permission requests reuse a pending call without consuming it.
    /// Notifications are keyed by content, so identical notifications get the same event id and are
    /// deduplicated.
    /// </summary>
    private static string CallKey(HookEvent hookEvent, TrackerState tracker)
    {
        if (hookEvent.EventName is "UserPromptSubmit" or "Stop" or "SessionEnd" or "SessionStart" or "PreCompact")
        {
            return "0";
        }

        var matchKey = ToolMatchKey(hookEvent.Payload);
        var toolUseId = JsonPayloadReader.FindNestedString(hookEvent.Payload, "tool_use_id", "toolUseID", "tool_call_id", "call_id");

        switch (hookEvent.EventName)
        {
            case "PreToolUse":
                {
                    tracker.CallSeq++;
                    var callKey = string.IsNullOrWhiteSpace(toolUseId) ? tracker.CallSeq.ToString() : ShortId(toolUseId);
                    // Without a match key the entry is stored under call:<key>, so a later Post
                    // can find it only through the single-pending rule.
                    tracker.PendingTools[matchKey ?? $"call:{callKey}"] = PendingTool.From(hookEvent, callKey);
                    return callKey;
                }
            case "PostToolUse":
            case "PostToolUseFailure":
                {
                    // Example: a PreToolUse with no ids for tool Bash is stored under
                    // fp:Bash:<inputhash> with key 4. A PostToolUse with the same name and input
                    // pops that entry and returns 4.
                    var pendingKey = PopMatchedPendingCallKey(matchKey, tracker.PendingTools);
                    if (!string.IsNullOrWhiteSpace(pendingKey))
                    {
                        return pendingKey;
                    }

                    if (!string.IsNullOrWhiteSpace(toolUseId))
                    {
                        return ShortId(toolUseId);
                    }

                    // A Post with no pending match and no tool id takes a fresh sequence number.
                    tracker.CallSeq++;
                    return tracker.CallSeq.ToString();
                }
            case "PermissionRequest":
                if (!string.IsNullOrWhiteSpace(toolUseId))
                {
                    return ShortId(toolUseId);
                }
                var matchedPending = MatchedPendingCallKey(matchKey, tracker.PendingTools);
                if (!string.IsNullOrWhiteSpace(matchedPending))
                {
                    return matchedPending;
                }
                // The P prefix keeps unmatched permission numbers apart from plain call numbers.
                tracker.PermissionSeq++;
                return $"P{tracker.PermissionSeq}";
            case "Notification":
                {
                    var message = hookEvent.Message ?? JsonPayloadReader.FindNestedString(hookEvent.Payload, "message", "reason", "summary") ?? "";
                    // The key is N plus the first 8 hex characters of the SHA-256 of the message
                    // and raw payload.
                    return "N" + StableHash(message + "|" + JsonPayloadReader.RawText(hookEvent.Payload))[..8];
                }
            default:
                tracker.CallSeq++;
                return tracker.CallSeq.ToString();
        }
    }

    /// <summary>
    /// Looks up the entry by match key. Failing that, when exactly one tool is pending it is
    /// returned whatever its key. Nothing is removed.
    /// </summary>
    private static string? MatchedPendingCallKey(string? matchKey, Dictionary<string, PendingTool> pendingTools)
    {
        if (!string.IsNullOrWhiteSpace(matchKey)
            && pendingTools.TryGetValue(matchKey, out var pending)
            && !string.IsNullOrWhiteSpace(pending.CallKey))
        {
            return pending.CallKey;
        }

        return pendingTools.Count == 1
            ? pendingTools.Values.First().CallKey
            : null;
    }

    /// <summary>
    /// Same lookup as MatchedPendingCallKey, but the matched entry is removed. A keyed entry with a
    /// blank call key is removed yet still falls through to the single-pending rule.
    /// </summary>
    private static string? PopMatchedPendingCallKey(string? matchKey, Dictionary<string, PendingTool> pendingTools)
    {
        if (!string.IsNullOrWhiteSpace(matchKey)
            && pendingTools.Remove(matchKey, out var pending)
            && !string.IsNullOrWhiteSpace(pending.CallKey))
        {
            return pending.CallKey;
        }

        if (pendingTools.Count == 1)
        {
            var onlyKey = pendingTools.Keys.First();
            var only = pendingTools[onlyKey];
            pendingTools.Remove(onlyKey);
            return only.CallKey;
        }

        return null;
    }

    /// <summary>
    /// A tool-use id gives an id: key. Otherwise the key is a fingerprint of the tool name plus an
    /// input hash, and it is null when both are blank.
    /// </summary>
    private static string? ToolMatchKey(JsonElement payload)
    {
        var rawToolUseId = JsonPayloadReader.FindNestedString(payload, "tool_use_id", "toolUseID", "tool_call_id", "call_id");
        if (!string.IsNullOrWhiteSpace(rawToolUseId))
        {
            return "id:" + rawToolUseId;
        }

        var toolName = JsonPayloadReader.FindNestedString(payload, "tool_name", "tool", "name") ?? "";
        var inputHash = ToolInputHash(payload);
        if (string.IsNullOrWhiteSpace(toolName) && string.IsNullOrWhiteSpace(inputHash))
        {
            return null;
        }

        return "fp:" + toolName + ":" + inputHash;
    }

    /// <summary>
    /// Returns the first 12 hex characters of the SHA-256 of the input's raw text, or an empty
    /// string when the payload has no input.
    /// </summary>
    private static string ToolInputHash(JsonElement payload)
    {
        var input = JsonPayloadReader.FirstNestedValue(payload, "tool_input", "toolInput", "input", "arguments", "parameters");
        return input.HasValue ? StableHash(JsonPayloadReader.RawText(input.Value))[..12] : "";
    }

    /// <summary>
    /// Produces, for example, "Bash: {...}", or just the name or just the compacted input when only
    /// one of them exists.
    /// </summary>
    private static string? MessageFromToolPayload(JsonElement payload)
    {
        var name = JsonPayloadReader.FindNestedString(payload, "tool_name", "tool", "name");
        var input = JsonPayloadReader.FirstNestedValue(payload, "tool_input", "toolInput", "input", "arguments", "parameters");
        var compact = input.HasValue ? CompactJson(JsonPayloadReader.RawText(input.Value)) : null;

        if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(compact))
        {
            return name + ": " + compact;
        }

        return string.IsNullOrWhiteSpace(name) ? compact : name;
    }

    /// <summary>
    /// Re-serializing the parsed root removes formatting whitespace. Text longer than 240
    /// characters is cut to 237 plus "...", which is 240 in total. Invalid JSON falls back to the
    /// trimmed text with the same cap.
    /// </summary>
    private static string? CompactJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            var compact = JsonSerializer.Serialize(doc.RootElement);
            return compact.Length > 240 ? compact[..237] + "..." : compact;
        }
        catch
        {
            var trimmed = json.Trim();
            return trimmed.Length > 240 ? trimmed[..237] + "..." : trimmed;
        }
    }

    /// <summary>
    /// Also yields nothing when the session was not recorded, for example a done event for an
    /// unknown key.
    /// </summary>
    private static (string? SessionKey, SessionSnapshot? Session) EventNotificationSession(
        HookEvent hookEvent,
        Dictionary<string, SessionSnapshot> sessions)
    {
        if (IsClaudeAuthorizationAttention(hookEvent) || !PushStates.Contains(hookEvent.State))
        {
            return (null, null);
        }

        return sessions.TryGetValue(hookEvent.SessionKey, out var session)
            ? (hookEvent.SessionKey, session)
            : (null, null);
    }

    /// <summary>
    /// Claude authorization notices are ignored. Attention never overwrites a pending permission.
    /// Done is recorded only for a session that already exists, so a stray done for an unknown key
    /// creates nothing.
    /// </summary>
    private static bool ShouldRecordEvent(HookEvent hookEvent, SessionSnapshot? existing)
    {
        if (IsClaudeAuthorizationAttention(hookEvent))
        {
            return false;
        }

        if (hookEvent.State == "attention" && existing?.State == "permission")
        {
            return false;
        }

        return hookEvent.State != "done" || existing != null;
    }

    private static double StableNotificationTimestamp(
        SessionSnapshot? existing,
        SessionSnapshot? fallback,
        HookEvent hookEvent,
        string eventId,
        double now)
    {
        // New sessions and non-push states always take the current time.
        if (existing == null || !PushStates.Contains(hookEvent.State))
        {
            return now;
        }

        // The original timestamp is kept only when everything matches, including the event id, with
        // the fallbacks filled in as the stored snapshot has them. Repeated identical push events
        // then keep their sort order and do not extend their TTL.
        return existing.Agent == hookEvent.Agent
            && existing.State == hookEvent.State
            && existing.EventName == hookEvent.EventName
            && existing.SessionId == (hookEvent.SessionId ?? fallback?.SessionId)
            && existing.Workspace == (hookEvent.Workspace ?? fallback?.Workspace)
            && existing.Message == (hookEvent.Message ?? MessageFromToolPayload(hookEvent.Payload))
            && existing.EventId == eventId
            ? existing.UpdatedAt
            : now;
    }

    /// <summary>
    /// Matching is by lowercase substring over the message, common text fields and the raw payload.
    /// Any payload text containing one of the listed words, English or Chinese, counts as an
    /// authorization notice.
    /// </summary>
    private static bool IsClaudeAuthorizationAttention(HookEvent hookEvent)
    {
        if (hookEvent.Agent != "Claude"
            || hookEvent.EventName != "Notification"
            || hookEvent.State != "attention")
        {
            return false;
        }

        var normalized = string.Join('\n', new[]
        {
            hookEvent.Message,
            JsonPayloadReader.FindNestedString(hookEvent.Payload, "message", "reason", "summary", "title", "body", "content", "text"),
            JsonPayloadReader.RawText(hookEvent.Payload)
        }.Where(value => !string.IsNullOrWhiteSpace(value))).ToLowerInvariant();

        return normalized.Contains("permission", StringComparison.Ordinal)
            || normalized.Contains("permissions", StringComparison.Ordinal)
            || normalized.Contains("approval", StringComparison.Ordinal)
            || normalized.Contains("approve", StringComparison.Ordinal)
            || normalized.Contains("authorize", StringComparison.Ordinal)
            || normalized.Contains("authorization", StringComparison.Ordinal)
            || normalized.Contains("allow", StringComparison.Ordinal)
            || normalized.Contains("grant", StringComparison.Ordinal)
            || normalized.Contains("授权", StringComparison.Ordinal)
            || normalized.Contains("权限", StringComparison.Ordinal)
            || normalized.Contains("批准", StringComparison.Ordinal)
            || normalized.Contains("允许", StringComparison.Ordinal);
    }

    /// <summary>
    /// Example: done|codex:abc|codex:abc:T1:C0:Stop. A missing event id contributes an empty
    /// segment.
    /// </summary>
    private static string? NotificationSignature(string? state, string? sessionKey, SessionSnapshot? session)
    {
        if (state == null || sessionKey == null || session == null || !PushStates.Contains(state))
        {
            return null;
        }

        return string.Join('|', state, sessionKey, session.EventId ?? "");
    }

    /// <summary>
    /// Uses each session's own TTL. Example: a done session last updated 301 seconds ago is
    /// removed, while a working session with the same age stays.
    /// </summary>
    private static void PruneSessions(Dictionary<string, SessionSnapshot> sessions, double now)
    {
        foreach (var key in sessions
                     .Where(pair => now - pair.Value.UpdatedAt > SessionTtl(pair.Value))
                     .Select(pair => pair.Key)
                     .ToArray())
        {
            sessions.Remove(key);
        }
    }

    /// <summary>
    /// Drops the signatures of sessions that no longer exist.
    /// </summary>
    private static void PruneNotificationSignatures(
        Dictionary<string, string> notificationSignatures,
        Dictionary<string, SessionSnapshot> sessions)
    {
        foreach (var key in notificationSignatures.Keys.Where(key => !sessions.ContainsKey(key)).ToArray())
        {
            notificationSignatures.Remove(key);
        }
    }

    /// <summary>
    /// Keeps trackers for live sessions and for the incoming event's key, which may not have a
    /// session yet.
    /// </summary>
    private static void PruneTrackers(
        Dictionary<string, TrackerState> trackers,
        Dictionary<string, SessionSnapshot> sessions,
        HookEvent hookEvent)
    {
        var activeKeys = sessions.Keys
            .Append(hookEvent.SessionKey)
            .ToHashSet();

        foreach (var key in trackers.Keys.Where(key => !activeKeys.Contains(key)).ToArray())
        {
            trackers.Remove(key);
        }
    }

    private static int SessionTtl(SessionSnapshot session)
    {
        return session.State switch
        {
            "done" => DoneSessionTtlSeconds,
            "attention" => AttentionSessionTtlSeconds,
            "permission" => PermissionSessionTtlSeconds,
            "blocked" or "error" => BlockedSessionTtlSeconds,
            _ => SessionTtlSeconds
        };
    }

    /// <summary>
    /// codex:abc gives abc. Keys whose rest starts with cwd: or equals global, and keys with any
    /// other agent prefix, give null.
    /// </summary>
    private static string? SessionIdFromKey(string sessionKey)
    {
        var parts = sessionKey.Split(':', 2);
        if (parts.Length != 2 || parts[1].StartsWith("cwd:", StringComparison.Ordinal) || parts[1] == "global")
        {
            return null;
        }

        return parts[0] is "codex" or "claude" ? parts[1] : null;
    }

    /// <summary>
    /// If either name contains "claude", both must contain it. Otherwise both must contain "codex",
    /// so two names with neither word never match.
    /// </summary>
    private static bool SameAgent(string left, string right)
    {
        if (left.Contains("claude", StringComparison.OrdinalIgnoreCase)
            || right.Contains("claude", StringComparison.OrdinalIgnoreCase))
        {
            return left.Contains("claude", StringComparison.OrdinalIgnoreCase)
                && right.Contains("claude", StringComparison.OrdinalIgnoreCase);
        }

        return left.Contains("codex", StringComparison.OrdinalIgnoreCase)
            && right.Contains("codex", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Blank paths never match. C:\repo\ and c:\Repo compare equal after full-path resolution,
    /// trimming trailing separators and a case-insensitive comparison.
    /// </summary>
    private static bool SameWorkspace(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
        {
            return false;
        }

        var normalizedLeft = NormalizeWorkspacePath(left);
        var normalizedRight = NormalizeWorkspacePath(right);
        return string.Equals(normalizedLeft, normalizedRight, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// GetFullPath resolves relative paths against the current directory. If it throws, the trimmed
    /// input is used instead.
    /// </summary>
    private static string NormalizeWorkspacePath(string path)
    {
        try
        {
            return Path.GetFullPath(path.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch
        {
            return path.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }

    /// <summary>
    /// Any unrecognized value becomes idle.
    /// </summary>
    private static string NormalizeState(string state)
    {
        var normalized = state.Trim().ToLowerInvariant();
        return normalized is "idle" or "done" or "working" or "blocked" or "attention" or "permission" or "error"
            ? normalized
            : "idle";
    }

    /// <summary>
    /// Keeps only letters, digits, '-' and '_', then cuts the result to 12 characters. Example: "
    /// abc.def/123 " becomes abcdef123. If nothing is left, the SHA-256 hex of the input is used
    /// instead.
    /// </summary>
    private static string ShortId(string value)
    {
        var raw = new string(value.Trim().Where(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_').ToArray());
        var result = raw.Length == 0 ? StableHash(value) : raw;
        return result[..Math.Min(12, result.Length)];
    }

    /// <summary>
    /// Produces 64 lowercase hex characters, so the [..8] and [..12] slices used elsewhere always
    /// fit.
    /// </summary>
    private static string StableHash(string value)
    {
        var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// Unix time in seconds, with milliseconds kept as the fraction.
    /// </summary>
    internal static double NowSeconds()
    {
        return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
    }

    /// <summary>
    /// Closes the lock file before leaving the monitor. Monitor.Exit requires the owning thread, so
    /// Dispose must run on the thread that acquired the lock.
    /// </summary>
    private sealed class StateLock : IDisposable
    {
        private readonly FileStream _stream;

        public StateLock(FileStream stream)
        {
            _stream = stream;
        }

        public void Dispose()
        {
            _stream.Dispose();
            Monitor.Exit(ProcessLock);
        }
    }
}

/// <summary>
/// The shape returned by Snapshot and the base of the persisted file, with snake_case JSON names.
/// </summary>
internal class StateSnapshot
{
    [JsonPropertyName("sessions")]
    public Dictionary<string, SessionSnapshot> Sessions { get; set; } = new();

    [JsonPropertyName("notification")]
    public StoredNotification? Notification { get; set; }
}

/// <summary>
/// Adds the fields that are only kept on disk: the write time, the signatures for each session, and
/// the trackers.
/// </summary>
internal sealed class LocalStateFile : StateSnapshot
{
    [JsonPropertyName("updated_at")]
    public double UpdatedAt { get; set; }

    [JsonPropertyName("notification_signatures")]
    public Dictionary<string, string> NotificationSignatures { get; set; } = new();

    [JsonPropertyName("trackers")]
    public Dictionary<string, TrackerState> Trackers { get; set; } = new();
}

/// <summary>
/// Counters for one session. They are persisted, so numbering continues across processes.
/// </summary>
internal sealed class TrackerState
{
    [JsonPropertyName("turn_seq")]
    public int TurnSeq { get; set; }

    [JsonPropertyName("call_seq")]
    public int CallSeq { get; set; }

    [JsonPropertyName("permission_seq")]
    public int PermissionSeq { get; set; }

    [JsonPropertyName("current_turn_id")]
    public string? CurrentTurnId { get; set; }

    [JsonPropertyName("pending_tools")]
    public Dictionary<string, PendingTool> PendingTools { get; set; } = new();
}
