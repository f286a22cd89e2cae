// Stand-in for the VibeLink web service, which cannot be had here. It is not that service: it is
// a small in-memory replacement, written from what the desktop program calls, that does the work
// those calls need, plus the few phone-side calls that a test or a person needs to play the phone.
//
// Every request must carry "Authorization: Bearer <service secret>". Desktop side (JSON POSTs):
//   /v1/pairs/claim {code}                                   -> {pair_id, pair_secret}
//   /v1/pairs/status {pair_id, pair_secret}                  -> {status}
//   /v1/pairs/disconnect {pair_id, pair_secret, source}      -> {status}
//   /v1/state {pair_id, pair_secret, sessions, notification} -> {status}
// Phone side:
//   POST /v1/phone/pair-codes                     -> {code}, a new 6-character code
//   POST /v1/phone/pairs/{pairId}/disconnect      -> {status}
//   GET  /v1/phone/pairs/{pairId}/state           -> {sessions, notification}, as last published
// Refusals answer {error}; a pair that is gone answers 410.
using System.Security.Cryptography;
using System.Text.Json;

public static class VibeLinkStubService
{
    private const string CodeCharacters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

    public static WebApplication Create(string url, string serviceSecret)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();
        var gate = new object();
        var openCodes = new HashSet<string>();
        var pairs = new Dictionary<string, Pair>();

        app.Use(async (context, next) =>
        {
            if (context.Request.Headers.Authorization != $"Bearer {serviceSecret}")
            {
                await Results.Json(new { error = "service secret 不正确。" }, statusCode: 401).ExecuteAsync(context);
                return;
            }

            await next(context);
        });

        app.MapPost("/v1/phone/pair-codes", () =>
        {
            lock (gate)
            {
                string code;
                do
                {
                    code = RandomNumberGenerator.GetString(CodeCharacters, 6);
                }
                while (!openCodes.Add(code));
                return Results.Json(new { code });
            }
        });

        app.MapPost("/v1/pairs/claim", (JsonElement body) =>
        {
            lock (gate)
            {
                if (!openCodes.Remove(Text(body, "code") ?? ""))
                {
                    return Results.Json(new { error = "配对码无效或已被使用。" }, statusCode: 400);
                }

                var pairId = Guid.NewGuid().ToString("N");
                var pairSecret = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
                pairs[pairId] = new Pair(pairSecret);
                return Results.Json(new { pair_id = pairId, pair_secret = pairSecret });
            }
        });

        app.MapPost("/v1/pairs/status", (JsonElement body) =>
            WithPair(body, _ => Results.Json(new { status = "paired" })));

        app.MapPost("/v1/pairs/disconnect", (JsonElement body) =>
            WithPair(body, pairId =>
            {
                pairs.Remove(pairId);
                return Results.Json(new { status = "disconnected" });
            }));

        app.MapPost("/v1/state", (JsonElement body) =>
            WithPair(body, pairId =>
            {
                pairs[pairId].Sessions = body.TryGetProperty("sessions", out var sessions) ? sessions.Clone() : null;
                pairs[pairId].Notification = body.TryGetProperty("notification", out var notification) ? notification.Clone() : null;
                return Results.Json(new { status = "stored" });
            }));

        app.MapPost("/v1/phone/pairs/{pairId}/disconnect", (string pairId) =>
        {
            lock (gate)
            {
                return pairs.Remove(pairId)
                    ? Results.Json(new { status = "disconnected" })
                    : Results.Json(new { error = "没有这个配对。" }, statusCode: 404);
            }
        });

        app.MapGet("/v1/phone/pairs/{pairId}/state", (string pairId) =>
        {
            lock (gate)
            {
                return pairs.TryGetValue(pairId, out var pair)
                    ? Results.Json(new { sessions = pair.Sessions, notification = pair.Notification })
                    : Results.Json(new { error = "没有这个配对。" }, statusCode: 404);
            }
        });

        return app;

        // The desktop's calls name their pair by id and prove it with the pair's secret.
        IResult WithPair(JsonElement body, Func<string, IResult> action)
        {
            lock (gate)
            {
                var pairId = Text(body, "pair_id") ?? "";
                if (!pairs.TryGetValue(pairId, out var pair))
                {
                    return Results.Json(new { error = "配对已断开，请在 iPhone 上重新获取配对码。" }, statusCode: 410);
                }

                return pair.Secret == Text(body, "pair_secret")
                    ? action(pairId)
                    : Results.Json(new { error = "配对凭据不正确。" }, statusCode: 403);
            }
        }
    }

    private static string? Text(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private sealed class Pair(string secret)
    {
        public string Secret { get; } = secret;
        public JsonElement? Sessions { get; set; }
        public JsonElement? Notification { get; set; }
    }
}
