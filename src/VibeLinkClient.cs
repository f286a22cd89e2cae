using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace VibeLink.Windows;

internal sealed record PairCredentials(string PairId, string PairSecret);

/// <summary>
/// The service no longer knows the pair, for example because it was disconnected on the phone.
/// </summary>
internal sealed class VibeLinkDisconnectedException(string message) : Exception(message);

/// <summary>
/// The VibeLink web service at config.ServiceUrl. Every request is a JSON POST that carries
/// config.ServiceSecret as a bearer token; the service answers JSON, with an "error" text when it
/// refuses. The config is read at each call, so a reloaded config takes effect at once.
/// </summary>
internal sealed class VibeLinkClient
{
    private static readonly HttpClient Http = new();
    private readonly VibeLinkConfig _config;

    public VibeLinkClient(VibeLinkConfig config)
    {
        _config = config;
    }

    public async Task<PairCredentials> ClaimPairingCodeAsync(string code)
    {
        var answer = await PostAsync("pairs/claim", new { code });
        return new PairCredentials(
            answer.GetProperty("pair_id").GetString()!,
            answer.GetProperty("pair_secret").GetString()!);
    }

    public Task CheckPairStatusAsync(PairCredentials credentials) =>
        PostAsync("pairs/status", new { pair_id = credentials.PairId, pair_secret = credentials.PairSecret });

    public Task DisconnectPairAsync(PairCredentials credentials, string source) =>
        PostAsync("pairs/disconnect", new { pair_id = credentials.PairId, pair_secret = credentials.PairSecret, source });

    public Task PublishStateAsync(
        PairCredentials credentials,
        IReadOnlyDictionary<string, SessionSnapshot> sessions,
        StoredNotification? notification) =>
        PostAsync("state", new { pair_id = credentials.PairId, pair_secret = credentials.PairSecret, sessions, notification });

    /// <summary>
    /// 410 Gone means the pair is gone; any other refusal becomes an exception that quotes the
    /// service's answer.
    /// </summary>
    private async Task<JsonElement> PostAsync(string path, object body)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{_config.ServiceUrl.TrimEnd('/')}/v1/{path}")
        {
            Content = JsonContent.Create(body)
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _config.ServiceSecret);
        using var response = await Http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        JsonElement answer = default;
        try
        {
            answer = JsonSerializer.Deserialize<JsonElement>(text);
        }
        catch (JsonException)
        {
        }

        var error = answer.ValueKind == JsonValueKind.Object && answer.TryGetProperty("error", out var value)
            ? value.GetString()
            : null;
        if (response.StatusCode == HttpStatusCode.Gone)
        {
            throw new VibeLinkDisconnectedException(error ?? "iPhone 已断开与这台电脑的配对。");
        }

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                $"VibeLink 服务拒绝了请求（{(int)response.StatusCode}）：{error ?? text}",
                null,
                response.StatusCode);
        }

        return answer;
    }
}
