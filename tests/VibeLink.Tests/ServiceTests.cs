/*
 * Runs the real VibeLinkClient, StatePublisher, MainWindowViewModel and hook command against
 * VibeLinkStubService on loopback, with an HttpClient playing the phone. xUnit builds a new
 * instance for every test, so each test starts its own service with no codes or pairs and stops it
 * in DisposeAsync. Pairing goes through the phone's pair-codes call and the desktop's claim. The
 * tests then check what the phone side reads back, or how the window reacts to refusals and 410
 * answers.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace VibeLink.Windows.Tests;

/// <summary>
/// The real client and publisher against the service stand-in on loopback.
/// </summary>
public sealed class ServiceTests : IAsyncLifetime
{
    private const string ServiceSecret = "test-service-secret";
    /// <summary>
    /// Port 0 leaves the choice of port to the system; the address actually bound is read from Urls
    /// only after StartAsync.
    /// </summary>
    private readonly WebApplication _service = VibeLinkStubService.Create("http://127.0.0.1:0", ServiceSecret);
    private readonly HttpClient _phone = new();

    public async Task InitializeAsync()
    {
        await _service.StartAsync();
        _phone.BaseAddress = new Uri(_service.Urls.First());
        _phone.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", ServiceSecret);
    }

    public async Task DisposeAsync()
    {
        _phone.Dispose();
        await _service.DisposeAsync();
    }

    private Sandbox ServiceSandbox() => new(_service.Urls.First(), ServiceSecret);

    private async Task<string> NewCode() =>
        (await (await _phone.PostAsync("/v1/phone/pair-codes", null)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString()!;

    private async Task<JsonElement> PhoneState(string pairId) =>
        await _phone.GetFromJsonAsync<JsonElement>($"/v1/phone/pairs/{pairId}/state");

    /// <summary>
    /// Gets a fresh code from the phone side, claims it with the desktop client and stores the
    /// credentials in the config, which the client reads on each call.
    /// </summary>
    private async Task<(VibeLinkConfig Config, VibeLinkClient Client)> Paired()
    {
        var config = VibeLinkConfig.Load();
        var client = new VibeLinkClient(config);
        var code = await NewCode();
        config.SetCredentials(await client.ClaimPairingCodeAsync(code), code);
        return (config, client);
    }

    [Fact]
    public async Task Pairing_claims_a_code_once()
    {
        using var sandbox = ServiceSandbox();
        var client = new VibeLinkClient(VibeLinkConfig.Load());
        var code = await NewCode();
        Assert.Matches("^[A-Z0-9]{6}$", code);
        var credentials = await client.ClaimPairingCodeAsync(code);
        Assert.False(string.IsNullOrWhiteSpace(credentials.PairId) || string.IsNullOrWhiteSpace(credentials.PairSecret));

        var used = await Assert.ThrowsAsync<HttpRequestException>(() => client.ClaimPairingCodeAsync(code));
        Assert.Contains("配对码无效或已被使用", used.Message);
        await Assert.ThrowsAsync<HttpRequestException>(() => client.ClaimPairingCodeAsync("ZZZZZZ"));
    }

    [Fact]
    public async Task Wrong_code_leaves_the_window_unpaired_with_the_services_message()
    {
        using var sandbox = ServiceSandbox();
        var viewModel = new MainWindowViewModel(new FakeDialogs());
        // Six Q digits form a code that nothing in this test has issued, so the claim is refused.
        for (var index = 0; index < 6; index++)
        {
            viewModel.SetPairDigit(index, "Q");
        }

        viewModel.PairCommand.Execute(null);
        // PairCommand runs without being awaited, so the test polls until the busy message has
        // been replaced.
        await WaitUntil(() => viewModel.DebugMessage != "正在处理...");
        Assert.Contains("配对码无效或已被使用", viewModel.DebugMessage);
        Assert.False(viewModel.IsPaired);
    }

    [Fact]
    public async Task Status_is_fine_while_paired_and_refused_with_a_wrong_secret()
    {
        using var sandbox = ServiceSandbox();
        var (config, client) = await Paired();
        await client.CheckPairStatusAsync(config.Credentials!);
        // A known pair id with the wrong secret gets 403, which is not 410 and so stays an
        // HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.CheckPairStatusAsync(config.Credentials! with { PairSecret = "wrong" }));

        config.ServiceSecret = "another-service-secret";
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => client.CheckPairStatusAsync(config.Credentials!));
        Assert.Contains("service secret", refused.Message);
    }

    [Fact]
    public async Task Sync_sends_sessions_and_stores_when_it_was_sent()
    {
        using var sandbox = ServiceSandbox();
        var (config, client) = await Paired();
        var store = new LocalStateStore(config);
        var publisher = new StatePublisher(config, store, client);
        // The hook run records codex:s1 in the local state, which PublishCurrentAsync then reads.
        Assert.Equal(0, Sandbox.RunHook("codex-hook", "UserPromptSubmit", """{"session_id":"s1"}"""));

        Assert.Equal("已同步 1 个会话到 iPhone。", await publisher.PublishCurrentAsync());
        var state = await PhoneState(config.PairId!);
        Assert.Equal("working", state.GetProperty("sessions").GetProperty("codex:s1").GetProperty("state").GetString());
        // A fresh load shows that LastPublishedAt was saved to the config file, not only set in
        // memory.
        Assert.NotNull(VibeLinkConfig.Load().LastPublishedAt);

        await publisher.PublishDebugAsync("blocked");
        var notification = (await PhoneState(config.PairId!)).GetProperty("notification");
        // The signature is state, session key and event id joined by '|', with codex:debug as the
        // debug session's key.
        Assert.Equal("blocked|codex:debug|" + notification.GetProperty("session").GetProperty("event_id").GetString(), notification.GetProperty("signature").GetString());
    }

    [Fact]
    public async Task A_hook_event_that_notifies_reaches_the_phone_without_the_window()
    {
        using var sandbox = ServiceSandbox();
        var (config, _) = await Paired();
        // No publisher is built here: the hook finds the config paired and sends its own
        // transition with the permission notification.
        Assert.Equal(0, Sandbox.RunHook("claude-hook", "PermissionRequest", """{"session_id":"c1","tool_name":"Bash"}"""));

        var notification = (await PhoneState(config.PairId!)).GetProperty("notification");
        Assert.Equal("claude:c1", notification.GetProperty("session_key").GetString());
        Assert.Equal("permission", notification.GetProperty("session").GetProperty("state").GetString());
    }

    [Fact]
    public async Task Unpaired_sync_sends_nothing()
    {
        using var sandbox = ServiceSandbox();
        var config = VibeLinkConfig.Load();
        var publisher = new StatePublisher(config, new LocalStateStore(config), new VibeLinkClient(config));
        Assert.Equal("尚未配对 iPhone，状态没有同步。", await publisher.PublishCurrentAsync());
        // Without credentials PublishAsync returns before sending, so nothing is saved and
        // LastPublishedAt stays null.
        Assert.Null(VibeLinkConfig.Load().LastPublishedAt);
    }

    [Fact]
    public async Task Disconnect_on_closing_clears_the_pair_on_both_sides_once_confirmed()
    {
        using var sandbox = ServiceSandbox();
        var (config, client) = await Paired();
        var credentials = config.Credentials!;
        // Declining the confirmation leaves the pair in place, both in the result and in the saved
        // config.
        Assert.False(await new MainWindowViewModel(new FakeDialogs(confirm: false)).ConfirmDisconnectForCloseAsync());
        Assert.True(VibeLinkConfig.Load().IsPaired);

        var viewModel = new MainWindowViewModel(new FakeDialogs());
        Assert.True(viewModel.ShouldPromptBeforeClose);
        Assert.True(await viewModel.ConfirmDisconnectForCloseAsync());
        Assert.False(viewModel.IsPaired || VibeLinkConfig.Load().IsPaired);
        await Assert.ThrowsAsync<VibeLinkDisconnectedException>(() => client.CheckPairStatusAsync(credentials));
    }

    [Fact]
    public async Task Disconnect_on_the_phone_shows_the_dialog_at_the_next_poll()
    {
        using var sandbox = ServiceSandbox();
        var (config, _) = await Paired();
        var dialogs = new FakeDialogs();
        var viewModel = new MainWindowViewModel(dialogs);
        await viewModel.PollPairStatusAsync();
        Assert.True(viewModel.IsPaired);

        (await _phone.PostAsync($"/v1/phone/pairs/{config.PairId}/disconnect", null)).EnsureSuccessStatusCode();
        // The phone has removed the pair, so this poll's status call gets 410.
        await viewModel.PollPairStatusAsync();
        Assert.NotNull(dialogs.RemoteDisconnectMessage);
        // The text passed to the dialog is also what the window shows as DebugMessage.
        Assert.Equal(dialogs.RemoteDisconnectMessage, viewModel.DebugMessage);
        Assert.False(viewModel.IsPaired || VibeLinkConfig.Load().IsPaired);
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        // Up to 100 tries 50 ms apart, about five seconds; on timeout it returns quietly and
        // leaves the assertions that follow to fail.
        for (var attempt = 0; attempt < 100 && !condition(); attempt++)
        {
            await Task.Delay(50);
        }
    }
}
