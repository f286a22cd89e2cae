/*
 * Checks the hook command from its arguments to the stored sessions: whole runs go through
 * Sandbox.RunHook, single events through Sandbox.Apply, and the plain event mapping through
 * HookCommandRunner.BuildEvent. Each stateful test holds a Sandbox for its whole body. Results are
 * read back through a fresh LocalStateStore, so what is checked is what was persisted, not what
 * one store instance holds in memory.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace VibeLink.Windows.Tests;

public class HookCommandTests
{
    /// <summary>
    /// Loads the config and the state again on every call, so each assertion sees the state as the
    /// previous hook left it.
    /// </summary>
    private static IReadOnlyDictionary<string, SessionSnapshot> Sessions() =>
        new LocalStateStore(VibeLinkConfig.Load()).Snapshot().Sessions;

    [Fact]
    public async Task Hook_command_records_each_event_and_always_exits_0()
    {
        using var sandbox = new Sandbox();
        const string payload = """{"session_id":"s1","cwd":"/tmp/w"}""";
        // No arguments at all is not a hook command, so the runner answers null instead of an exit
        // code.
        Assert.Null(await HookCommandRunner.TryRunAsync([]));

        Assert.Equal(0, Sandbox.RunHook("codex-hook", "UserPromptSubmit", payload));
        Assert.Equal(("working", "/tmp/w"), (Sessions()["codex:s1"].State, Sessions()["codex:s1"].Workspace));
        Assert.Equal(0, Sandbox.RunHook("codex-hook", "PermissionRequest", payload));
        Assert.Equal("permission", Sessions()["codex:s1"].State);
        // After PermissionRequest the stored notification points at the session the event came
        // from.
        Assert.Equal("codex:s1", new LocalStateStore(VibeLinkConfig.Load()).Snapshot().Notification!.SessionKey);
        Assert.Equal(0, Sandbox.RunHook("codex-hook", "Stop", payload));
        Assert.Equal("done", Sessions()["codex:s1"].State);
        // SessionEnd sets ClearsSession, which removes the session rather than leaving it idle, so
        // the list ends empty.
        Assert.Equal(0, Sandbox.RunHook("codex-hook", "SessionEnd", payload));
        Assert.Empty(Sessions());

        // Empty standard input reads as an empty object; with neither session_id nor cwd the key
        // falls back to claude:global.
        Assert.Equal(0, Sandbox.RunHook("claude-hook", "UserPromptSubmit", ""));
        Assert.Equal(("Claude", "working"), (Sessions()["claude:global"].Agent, Sessions()["claude:global"].State));
        // ReadPayload swallows the malformed JSON, so the command still exits 0.
        Assert.Equal(0, Sandbox.RunHook("claude-hook", "Notification", "{ not json"));
    }

    [Fact]
    public void Events_map_to_states_and_keys()
    {
        var cases = new (string Event, string Payload, string State, string Key)[]
        {
            ("UserPromptSubmit", """{"session_id":"a"}""", "working", "claude:a"),
            ("PermissionRequest", """{"cwd":"/w"}""", "permission", "claude:cwd:/w"),
            ("Notification", "{}", "attention", "claude:global"),
            ("PostToolUseFailure", """{"session_id":"a","error":"boom"}""", "error", "claude:a"),
            ("Stop", """{"session_id":"a"}""", "done", "claude:a"),
        };
        foreach (var (eventName, payload, state, key) in cases)
        {
            var hookEvent = HookCommandRunner.BuildEvent("Claude", eventName, JsonDocument.Parse(payload).RootElement);
            Assert.Equal((state, key, false), (hookEvent.State, hookEvent.SessionKey, hookEvent.ClearsSession));
        }

        Assert.True(HookCommandRunner.BuildEvent("Codex", "SessionEnd", JsonDocument.Parse("{}").RootElement).ClearsSession);
        // cases[3] is the PostToolUseFailure payload; its "error" text becomes the event's
        // message.
        Assert.Equal("boom", HookCommandRunner.BuildEvent("Claude", "PostToolUseFailure", JsonDocument.Parse(cases[3].Payload).RootElement).Message);
    }

    [Fact]
    public void Attention_does_not_replace_permission_and_done_needs_a_session()
    {
        using var sandbox = new Sandbox();
        Sandbox.Apply("Codex", "PermissionRequest", """{"session_id":"s1"}""");
        // A Notification (attention) that arrives while a permission request is open does not
        // replace the session's permission state.
        Sandbox.Apply("Codex", "Notification", """{"session_id":"s1","message":"waiting"}""");
        Assert.Equal("permission", Sessions()["codex:s1"].State);

        // Stop for a session the store has never seen neither notifies nor creates that session.
        var stop = Sandbox.Apply("Codex", "Stop", """{"session_id":"unknown"}""");
        Assert.False(stop.ShouldNotify);
        Assert.False(Sessions().ContainsKey("codex:unknown"));
    }

    [Fact]
    public void Repeated_push_notifies_once()
    {
        using var sandbox = new Sandbox();
        Sandbox.Apply("Claude", "UserPromptSubmit", """{"session_id":"c1"}""");
        Assert.True(Sandbox.Apply("Claude", "Stop", """{"session_id":"c1"}""").ShouldNotify);
        // The same Stop twice in a row: only the first is worth a push.
        Assert.False(Sandbox.Apply("Claude", "Stop", """{"session_id":"c1"}""").ShouldNotify);
    }

    [Fact]
    public void Permission_without_session_id_takes_the_agents_session()
    {
        using var sandbox = new Sandbox();
        Sandbox.Apply("Codex", "UserPromptSubmit", """{"session_id":"s1","cwd":"/w"}""");
        // No session_id, only the same cwd as the known session, so the event joins codex:s1
        // instead of opening codex:cwd:/w.
        var permission = Sandbox.Apply("Codex", "PermissionRequest", """{"cwd":"/w","tool_name":"Bash","tool_input":{"command":"ls"}}""");
        Assert.True(permission.ShouldNotify);
        Assert.Equal("codex:s1", permission.NotificationSessionKey);
        // With no message of its own, the permission shows its tool call: the tool name, a colon
        // and the raw tool_input JSON.
        Assert.Equal(("permission", """Bash: {"command":"ls"}"""), (Sessions()["codex:s1"].State, Sessions()["codex:s1"].Message));
        Assert.False(Sessions().ContainsKey("codex:cwd:/w"));
    }

    [Fact]
    public void Done_sessions_and_old_notifications_expire()
    {
        using var sandbox = new Sandbox();
        Sandbox.Apply("Codex", "UserPromptSubmit", """{"session_id":"s1"}""");
        Sandbox.Apply("Codex", "Stop", """{"session_id":"s1"}""");
        Sandbox.Apply("Codex", "UserPromptSubmit", """{"session_id":"s2"}""");
        var store = new LocalStateStore(VibeLinkConfig.Load());
        var state = JsonNode.Parse(File.ReadAllText(store.StatePath))!;
        foreach (var session in new[] { "codex:s1", "codex:s2" })
        {
            var updatedAt = state["sessions"]![session]!["updated_at"]!;
            // Ages both sessions by 301 seconds in the file itself; only s1 is done, so the result
            // separates done sessions from working ones.
            updatedAt.ReplaceWith(updatedAt.GetValue<double>() - 301);
        }

        var createdAt = state["notification"]!["created_at"]!;
        // Ages the stored notification by 601 seconds, enough for Snapshot to drop it.
        createdAt.ReplaceWith(createdAt.GetValue<double>() - 601);
        File.WriteAllText(store.StatePath, state.ToJsonString());

        var snapshot = store.Snapshot();
        Assert.Equal(["codex:s2"], snapshot.Sessions.Keys);
        Assert.Null(snapshot.Notification);
    }
}
