namespace VibeLink.Windows;

/// <summary>
/// Sends the local sessions, and a notification where there is one, to the phone through the
/// service. Each send is stored as LastPublishedAt in the config file.
/// </summary>
internal sealed class StatePublisher
{
    private readonly VibeLinkConfig _config;
    private readonly LocalStateStore _stateStore;
    private readonly VibeLinkClient _client;

    public StatePublisher(VibeLinkConfig config, LocalStateStore stateStore, VibeLinkClient client)
    {
        _config = config;
        _stateStore = stateStore;
        _client = client;
    }

    public Task<string> PublishCurrentAsync()
    {
        var snapshot = _stateStore.Snapshot();
        return PublishAsync(snapshot.Sessions, snapshot.Notification);
    }

    public Task<string> PublishDebugAsync(string state)
    {
        var session = _stateStore.CreateDebugSession(state);
        return PublishAsync(_stateStore.Snapshot().Sessions, Notification(session.Key, session));
    }

    /// <summary>
    /// The hook command's send: the sessions after the event, and its notification only when the
    /// event should notify.
    /// </summary>
    public Task<string> PublishTransitionAsync(StateTransition transition)
    {
        var notification = transition is { ShouldNotify: true, NotificationSessionKey: { } key, NotificationSession: { } session }
            ? Notification(key, session)
            : null;
        return PublishAsync(transition.Sessions, notification);
    }

    /// <summary>
    /// Signed as LocalStateStore signs the notifications it stores: state, key and event id.
    /// </summary>
    private static StoredNotification Notification(string sessionKey, SessionSnapshot session) =>
        StoredNotification.From(
            string.Join('|', session.State, sessionKey, session.EventId ?? ""),
            sessionKey,
            session,
            LocalStateStore.NowSeconds());

    private async Task<string> PublishAsync(IReadOnlyDictionary<string, SessionSnapshot> sessions, StoredNotification? notification)
    {
        if (_config.Credentials is not { } credentials)
        {
            return "尚未配对 iPhone，状态没有同步。";
        }

        await _client.PublishStateAsync(credentials, sessions, notification);
        _config.LastPublishedAt = DateTimeOffset.UtcNow;
        _config.Save();
        return $"已同步 {sessions.Count} 个会话到 iPhone。";
    }
}
