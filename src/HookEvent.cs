using System.Text.Json;

namespace VibeLink.Windows;

/// <summary>
/// One hook call of Codex ("Codex") or Claude Code ("Claude"). SessionKey is
/// "codex:&lt;session id&gt;" or "claude:&lt;session id&gt;", or, without a session id,
/// "&lt;agent&gt;:cwd:&lt;workspace&gt;" or "&lt;agent&gt;:global".
/// </summary>
internal sealed record HookEvent(
    string Agent,
    string EventName,
    string State,
    string SessionKey,
    string? SessionId,
    string? Workspace,
    string? Message,
    JsonElement Payload,
    bool ClearsSession)
{
    public HookEvent WithSessionIdentity(string sessionKey, string sessionId, string? workspace) =>
        this with { SessionKey = sessionKey, SessionId = sessionId, Workspace = workspace };
}
