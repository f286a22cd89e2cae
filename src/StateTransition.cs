/*
 * Bundles a notify flag, an optional notified session and key, and all sessions.
 */
namespace VibeLink.Windows;

internal sealed record StateTransition(
    bool ShouldNotify,
    string? NotificationSessionKey,
    SessionSnapshot? NotificationSession,
    IReadOnlyDictionary<string, SessionSnapshot> Sessions);
