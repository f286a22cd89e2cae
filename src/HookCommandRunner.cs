using System.Text;
using System.Text.Json;

namespace VibeLink.Windows;

/// <summary>
/// The hook command: `codex-hook EVENT` or `claude-hook EVENT`, with the tool's hook payload JSON
/// on standard input. It records the event in state.json and, when paired, sends the result to the
/// phone.
/// </summary>
internal static class HookCommandRunner
{
    /// <summary>
    /// Null when the arguments are not a hook command. A hook must never fail the tool that runs
    /// it, so a hook command always ends with 0, errors included.
    /// </summary>
    public static async Task<int?> TryRunAsync(string[] args)
    {
        var agent = args.FirstOrDefault() switch
        {
            "codex-hook" => "Codex",
            "claude-hook" => "Claude",
            _ => null
        };
        if (agent == null)
        {
            return null;
        }

        try
        {
            using var input = new StreamReader(Console.OpenStandardInput(), Encoding.UTF8);
            var hookEvent = BuildEvent(agent, args.ElementAtOrDefault(1) ?? "", ReadPayload(await input.ReadToEndAsync()));
            var config = VibeLinkConfig.Load();
            var stateStore = new LocalStateStore(config);
            var transition = stateStore.ApplyEvent(hookEvent);
            if (config.IsPaired)
            {
                await new StatePublisher(config, stateStore, new VibeLinkClient(config)).PublishTransitionAsync(transition);
            }
        }
        catch
        {
            // The state or the service failing is no reason to stop the tool.
        }

        return 0;
    }

    /// <summary>
    /// Empty or malformed input counts as an empty object.
    /// </summary>
    private static JsonElement ReadPayload(string text)
    {
        try
        {
            var payload = JsonSerializer.Deserialize<JsonElement>(text);
            if (payload.ValueKind == JsonValueKind.Object)
            {
                return payload;
            }
        }
        catch (JsonException)
        {
        }

        return JsonSerializer.Deserialize<JsonElement>("{}");
    }

    internal static HookEvent BuildEvent(string agent, string eventName, JsonElement payload)
    {
        var sessionId = JsonPayloadReader.FindNestedString(payload, "session_id", "sessionId");
        var workspace = JsonPayloadReader.FindNestedString(payload, "cwd");
        var prefix = agent.ToLowerInvariant();
        var sessionKey = sessionId != null ? $"{prefix}:{sessionId}"
            : workspace != null ? $"{prefix}:cwd:{workspace}"
            : $"{prefix}:global";
        var state = eventName switch
        {
            "PermissionRequest" => "permission",
            "Notification" => "attention",
            "PostToolUseFailure" => "error",
            "Stop" => "done",
            "SessionStart" or "SessionEnd" => "idle",
            _ => "working"
        };
        // Only these events carry text of their own; the others fall back to their tool call.
        var messageName = eventName switch
        {
            "Notification" => "message",
            "PostToolUseFailure" => "error",
            "Stop" => "last_assistant_message",
            _ => null
        };
        var message = messageName == null ? null : JsonPayloadReader.FindNestedString(payload, messageName);
        return new HookEvent(agent, eventName, state, sessionKey, sessionId, workspace, message, payload, eventName == "SessionEnd");
    }
}
