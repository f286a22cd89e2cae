/*
 * Holds persisted settings and pairing credentials, read from and written to config.json with
 * snake_case property names. Load reads the file and then applies environment variable overrides,
 * while Save writes the current values back and omits nulls. Pairing counts only when both pair id
 * and pair secret are non-blank, and Credentials is built from those two. SetCredentials and
 * ClearCredentials change the pairing fields and save immediately.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VibeLink.Windows;

internal sealed class VibeLinkConfig
{
    [JsonPropertyName("service_url")]
    public string ServiceUrl { get; set; } = "https://api.vibelink.example";

    [JsonPropertyName("service_secret")]
    public string ServiceSecret { get; set; } = "YOUR_SERVICE_SECRET";

    [JsonPropertyName("state_dir")]
    public string? StateDirectory { get; set; }

    [JsonPropertyName("pair_id")]
    public string? PairId { get; set; }

    [JsonPropertyName("pair_secret")]
    public string? PairSecret { get; set; }

    [JsonPropertyName("pair_code")]
    public string? PairCode { get; set; }

    [JsonPropertyName("last_published_at")]
    public double? LastPublishedAtUnix { get; set; }

    [JsonIgnore]
    public DateTimeOffset? LastPublishedAt
    {
        // Stored as fractional Unix seconds; 1700000000.1234 becomes 1700000000123 ms, rounded to
        // the nearest millisecond so a stored value just below it reads back unchanged.
        get => LastPublishedAtUnix is { } unixSeconds
            ? DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Round(unixSeconds * 1000))
            : null;
        // ToUnixTimeMilliseconds drops anything below a millisecond, so a time with 123.9 ms past
        // the second is stored as a fraction of .123.
        set => LastPublishedAtUnix = value is { } timestamp
            ? timestamp.ToUnixTimeMilliseconds() / 1000.0
            : null;
    }

    /// <summary>
    /// The environment variable replaces the whole directory; otherwise a VibeLink folder under the
    /// user's application data folder is used.
    /// </summary>
    public static string ConfigDirectory =>
        Environment.GetEnvironmentVariable("VIBELINK_CONFIG_DIR")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VibeLink");

    public static string ConfigPath => Path.Combine(ConfigDirectory, "config.json");

    [JsonIgnore]
    public string EffectiveStateDirectory => string.IsNullOrWhiteSpace(StateDirectory) ? ConfigDirectory : StateDirectory;

    [JsonIgnore]
    public bool IsPaired => !string.IsNullOrWhiteSpace(PairId) && !string.IsNullOrWhiteSpace(PairSecret);

    [JsonIgnore]
    public PairCredentials? Credentials => IsPaired ? new PairCredentials(PairId!, PairSecret!) : null;

    /// <summary>
    /// Never throws: a missing, unreadable or malformed file yields defaults, and the environment
    /// overrides apply in every case.
    /// </summary>
    public static VibeLinkConfig Load()
    {
        try
        {
            // A missing file and a literal JSON null both fall back to a fresh instance.
            var config = (File.Exists(ConfigPath)
                ? JsonSerializer.Deserialize<VibeLinkConfig>(File.ReadAllText(ConfigPath), JsonOptions)
                : null) ?? new VibeLinkConfig();
            config.ApplyEnvironmentOverrides();
            return config;
        }
        catch
        {
            var config = new VibeLinkConfig();
            config.ApplyEnvironmentOverrides();
            return config;
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(ConfigDirectory);
        // Only null is replaced here; a whitespace value is kept and handled by
        // EffectiveStateDirectory.
        StateDirectory ??= ConfigDirectory;
        // Environment overrides applied by Load are part of this object, so a save writes them
        // into the file too.
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(this, JsonOptions));
    }

    public void SetCredentials(PairCredentials credentials, string? pairCode = null)
    {
        PairId = credentials.PairId;
        PairSecret = credentials.PairSecret;
        // A blank code keeps the previously stored pair code.
        PairCode = string.IsNullOrWhiteSpace(pairCode) ? PairCode : pairCode;
        Save();
    }

    public void ClearCredentials()
    {
        PairId = null;
        PairSecret = null;
        PairCode = null;
        Save();
    }

    private void ApplyEnvironmentOverrides()
    {
        ServiceUrl = Environment.GetEnvironmentVariable("VIBELINK_SERVICE_URL") ?? ServiceUrl;
        ServiceSecret = Environment.GetEnvironmentVariable("VIBELINK_SERVICE_SECRET") ?? ServiceSecret;
        // Precedence is environment, then file, then config directory, so StateDirectory is
        // non-null after Load.
        StateDirectory = Environment.GetEnvironmentVariable("VIBELINK_STATE_DIR") ?? StateDirectory ?? ConfigDirectory;
    }

    /// <summary>
    /// Omitting nulls means cleared pair fields disappear from the file instead of being written as
    /// null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
