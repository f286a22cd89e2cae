using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VibeLink.Windows;

/// <summary>
/// One agent session as stored in state.json and sent to the phone; UpdatedAt is in Unix seconds.
/// </summary>
internal sealed class SessionSnapshot
{
    [JsonPropertyName("key")]
    public string Key { get; set; } = "";

    [JsonPropertyName("agent")]
    public string Agent { get; set; } = "";

    [JsonPropertyName("state")]
    public string State { get; set; } = "";

    [JsonPropertyName("event_name")]
    public string EventName { get; set; } = "";

    [JsonPropertyName("session_id")]
    public string? SessionId { get; set; }

    [JsonPropertyName("workspace")]
    public string? Workspace { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("context_percent")]
    public double? ContextPercent { get; set; }

    [JsonPropertyName("updated_at")]
    public double UpdatedAt { get; set; }

    [JsonPropertyName("event_id")]
    public string? EventId { get; set; }

    [JsonPropertyName("thread_name")]
    public string? ThreadName { get; set; }
}

/// <summary>
/// The last notification pushed for a session; the signature lets a receiver recognise a repeat.
/// </summary>
internal sealed class StoredNotification
{
    [JsonPropertyName("signature")]
    public string Signature { get; set; } = "";

    [JsonPropertyName("session_key")]
    public string SessionKey { get; set; } = "";

    [JsonPropertyName("session")]
    public SessionSnapshot? Session { get; set; }

    [JsonPropertyName("created_at")]
    public double CreatedAt { get; set; }

    public static StoredNotification From(string signature, string sessionKey, SessionSnapshot session, double now) =>
        new() { Signature = signature, SessionKey = sessionKey, Session = session, CreatedAt = now };
}

/// <summary>
/// A tool call seen before its result, kept so the later events of that call share its call key.
/// </summary>
internal sealed class PendingTool
{
    [JsonPropertyName("call_key")]
    public string CallKey { get; set; } = "";

    public static PendingTool From(HookEvent hookEvent, string callKey) => new() { CallKey = callKey };
}

/// <summary>
/// Session details that a hook payload may carry beside its event.
/// </summary>
internal sealed record NotificationMetadata(double? ContextPercent, string? ThreadName)
{
    public static NotificationMetadata From(string agent, string? sessionId, JsonElement payload)
    {
        var percent = JsonPayloadReader.FindNestedString(payload, "context_percent", "contextPercent");
        return new NotificationMetadata(
            double.TryParse(percent, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null,
            JsonPayloadReader.FindNestedString(payload, "thread_name", "threadName"));
    }
}
