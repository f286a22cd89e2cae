/*
 * Installs, detects and removes hook entries that make two settings files (hooks.json under .codex
 * and settings.json under .claude in the user profile) run this executable through Windows
 * PowerShell on listed events. Install loads each file as a JSON object, drops earlier matching
 * entries from each listed event's array, appends a fresh one and rewrites the file, so repeated
 * installs do not pile up. Uninstall and Status find entries by a recursive text search for a hook
 * marker plus "VibeLink" or the exe's file name, also looking inside base64 -EncodedCommand
 * payloads. BuildHookSnippet renders the same hook shape as text without touching any file.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VibeLink.Windows;

internal sealed class HookInstaller
{
    /// <summary>
    /// An absolute path, so the generated command does not rely on a PATH lookup for PowerShell.
    /// </summary>
    private const string WindowsPowerShellExe = @"C:/Windows/System32/WindowsPowerShell/v1.0/powershell.exe";
    /// <summary>
    /// Each name becomes a key under "hooks"; Install writes only these keys, while Uninstall
    /// cleans every key it finds.
    /// </summary>
    private static readonly string[] CodexEvents =
    [
        "UserPromptSubmit",
        "PermissionRequest",
        "Stop",
        "SessionEnd"
    ];

    /// <summary>
    /// Entries written for these events also carry an empty "matcher", unlike the CodexEvents
    /// entries.
    /// </summary>
    private static readonly string[] ClaudeEvents =
    [
        "UserPromptSubmit",
        "PostToolUseFailure",
        "Notification",
        "PermissionRequest",
        "Stop",
        "SessionEnd"
    ];

    public static string CodexHooksPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex", "hooks.json");

    public static string ClaudeSettingsPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "settings.json");

    /// <summary>
    /// A flag is true when its file holds a string matched as this app's hook anywhere in the JSON,
    /// not only under "hooks"; a missing or unparsable file gives false.
    /// </summary>
    public HookInstallStatus Status()
    {
        var exePath = CurrentExePath();
        return new HookInstallStatus(
            FileContainsCommand(CodexHooksPath, exePath, "codex-hook"),
            FileContainsCommand(ClaudeSettingsPath, exePath, "claude-hook"));
    }

    /// <summary>
    /// The Codex file is written first, so if it throws (for example on invalid JSON), the Claude
    /// file is not touched.
    /// </summary>
    public void Install()
    {
        var exePath = CurrentExePath();
        WriteCodexHooks(exePath);
        WriteClaudeHooks(exePath);
    }

    public void Uninstall()
    {
        var exePath = CurrentExePath();
        RemoveHooks(CodexHooksPath, "codex-hook", exePath);
        RemoveHooks(ClaudeSettingsPath, "claude-hook", exePath);
    }

    /// <summary>
    /// Only builds text for manual copying; the two snippets are separated by one blank line.
    /// </summary>
    public string BuildHookSnippet()
    {
        var exePath = CurrentExePath();
        return string.Join(
            Environment.NewLine + Environment.NewLine,
            BuildCodexSnippet(exePath),
            BuildClaudeSnippet(exePath));
    }

    private static void WriteCodexHooks(string exePath)
    {
        var root = LoadRoot(CodexHooksPath);
        var hooks = GetOrCreateHooks(root);

        foreach (var eventName in CodexEvents)
        {
            var entries = GetOrCreateArray(hooks, eventName);
            // Removing before adding leaves only one entry of ours per event after any number of
            // installs, while other entries keep their order.
            RemoveVibeLinkEntries(entries, "codex-hook", exePath);
            entries.Add(BuildCodexEntry(exePath, eventName));
        }

        WriteRoot(CodexHooksPath, root);
    }

    private static void WriteClaudeHooks(string exePath)
    {
        var root = LoadRoot(ClaudeSettingsPath);
        var hooks = GetOrCreateHooks(root);

        foreach (var eventName in ClaudeEvents)
        {
            var entries = GetOrCreateArray(hooks, eventName);
            RemoveVibeLinkEntries(entries, "claude-hook", exePath);
            entries.Add(BuildClaudeEntry(exePath, eventName));
        }

        WriteRoot(ClaudeSettingsPath, root);
    }

    private static void RemoveHooks(string path, string marker, string exePath)
    {
        var root = LoadRoot(path);
        // A file without a "hooks" object is not rewritten, so Uninstall never creates a missing
        // file.
        if (root["hooks"] is not JsonObject hooks)
        {
            return;
        }

        // ToArray takes a snapshot so keys can be removed from hooks while looping.
        foreach (var property in hooks.ToArray())
        {
            if (property.Value is JsonArray entries)
            {
                RemoveVibeLinkEntries(entries, marker, exePath);
                // This also drops event arrays that were already empty, not only ones this call
                // emptied.
                if (entries.Count == 0)
                {
                    hooks.Remove(property.Key);
                }
            }
        }

        WriteRoot(path, root);
    }

    /// <summary>
    /// Builds the snippet shape as plain dictionaries, merged with no existing file; Install uses
    /// BuildCodexEntry instead.
    /// </summary>
    private static Dictionary<string, object?> BuildCodexHooks(string exePath)
    {
        var entries = new Dictionary<string, object?>();
        foreach (var eventName in CodexEvents)
        {
            entries[eventName] = new object[]
            {
                new Dictionary<string, object?>
                {
                    ["hooks"] = new object[] { CommandHook(exePath, "codex-hook", eventName) }
                }
            };
        }
        return entries;
    }

    private static Dictionary<string, object?> BuildClaudeHooks(string exePath)
    {
        var entries = new Dictionary<string, object?>();
        foreach (var eventName in ClaudeEvents)
        {
            entries[eventName] = new object[]
            {
                new Dictionary<string, object?>
                {
                    ["matcher"] = "",
                    ["hooks"] = new object[] { CommandHook(exePath, "claude-hook", eventName) }
                }
            };
        }
        return entries;
    }

    private static string BuildCodexSnippet(string exePath)
    {
        var snippet = new Dictionary<string, object?> { ["hooks"] = BuildCodexHooks(exePath) };
        return "Codex ~/.codex/hooks.json snippet:" + Environment.NewLine +
               JsonSerializer.Serialize(snippet, JsonOptions);
    }

    private static string BuildClaudeSnippet(string exePath)
    {
        var snippet = new Dictionary<string, object?> { ["hooks"] = BuildClaudeHooks(exePath) };
        return "Claude ~/.claude/settings.json snippet:" + Environment.NewLine +
               JsonSerializer.Serialize(snippet, JsonOptions);
    }

    /// <summary>
    /// Shared by the snippets and the installed entries, so both carry the same command and
    /// timeout.
    /// </summary>
    private static Dictionary<string, object?> CommandHook(string exePath, string command, string eventName) =>
        new()
        {
            ["type"] = "command",
            ["command"] = BuildHookCommand(exePath, command, eventName),
            ["timeout"] = eventName == "PermissionRequest" ? 10 : 5
        };

    /// <summary>
    /// Builds the hook command line: Windows PowerShell runs a base64-encoded
    /// (UTF-16LE) script that starts this executable with the hook subcommand
    /// and event name.
    /// </summary>
    private static string BuildHookCommand(string exePath, string command, string eventName)
    {
        var escapedExe = EscapePowerShellString(exePath);
        // The encoded script needs no quoting at the config or shell level.
        // The try/catch and exit 0 keep the hook from reporting a failure
        // even if the exe is missing.
        var innerScript = $"try {{ if (Test-Path -LiteralPath '{escapedExe}') {{ & '{escapedExe}' {command} {eventName} }} }} catch {{ }}; exit 0";
        var bytes = Encoding.Unicode.GetBytes(innerScript);
        var encoded = Convert.ToBase64String(bytes);
        // Only the fixed flags and base64 text appear in plain form, so the marker and exe path
        // are found only after decoding in IsVibeLinkCommand.
        return $"{WindowsPowerShellExe} -NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand {encoded}";
    }

    /// <summary>
    /// Doubling keeps a quote from ending the single-quoted PowerShell string, e.g.
    /// C:\it's\VibeLink.exe becomes C:\it''s\VibeLink.exe.
    /// </summary>
    private static string EscapePowerShellString(string value) => value.Replace("'", "''");

    private static string CurrentExePath()
    {
        // Without a known process path the bare file name is used, which Test-Path then resolves
        // against the hook's current location.
        return Environment.ProcessPath ?? "VibeLink.exe";
    }

    private static JsonObject BuildCodexEntry(string exePath, string eventName)
    {
        // Round-trips the CommandHook dictionary through JSON text to get a node that can be added
        // to the loaded document's arrays.
        return new JsonObject
        {
            ["hooks"] = new JsonArray
            {
                JsonNode.Parse(JsonSerializer.Serialize(
                    CommandHook(exePath, "codex-hook", eventName),
                    JsonOptions))
            }
        };
    }

    private static JsonObject BuildClaudeEntry(string exePath, string eventName)
    {
        return new JsonObject
        {
            ["matcher"] = "",
            ["hooks"] = new JsonArray
            {
                JsonNode.Parse(JsonSerializer.Serialize(
                    CommandHook(exePath, "claude-hook", eventName),
                    JsonOptions))
            }
        };
    }

    private static JsonObject LoadRoot(string path)
    {
        if (!File.Exists(path))
        {
            return new JsonObject();
        }

        // A missing or blank file is treated as empty. An unreadable file, invalid JSON or a
        // non-object root throws, so a write never replaces the user's other settings with only
        // the hooks.
        var text = File.ReadAllText(path);
        return string.IsNullOrWhiteSpace(text)
            ? new JsonObject()
            : JsonNode.Parse(text) as JsonObject ?? throw new InvalidDataException($"{path} 不是 JSON 对象。");
    }

    private static JsonObject GetOrCreateHooks(JsonObject root)
    {
        // A "hooks" value that is not an object, such as an array, is overwritten with an empty
        // object and its content is lost.
        if (root["hooks"] is JsonObject existing)
        {
            return existing;
        }

        var hooks = new JsonObject();
        root["hooks"] = hooks;
        return hooks;
    }

    private static JsonArray GetOrCreateArray(JsonObject hooks, string eventName)
    {
        // An event value that is not an array is likewise replaced by an empty array.
        if (hooks[eventName] is JsonArray existing)
        {
            return existing;
        }

        var array = new JsonArray();
        hooks[eventName] = array;
        return array;
    }

    private static void RemoveVibeLinkEntries(JsonArray entries, string marker, string exePath)
    {
        // Walks backwards so RemoveAt does not shift entries not yet visited; with matches at 0
        // and 1, a forward walk would skip the second.
        for (var index = entries.Count - 1; index >= 0; index--)
        {
            if (NodeContainsVibeLinkCommand(entries[index], marker, exePath))
            {
                entries.RemoveAt(index);
            }
        }
    }

    /// <summary>
    /// A node matches if any string anywhere inside it matches, so a whole entry goes when one
    /// nested command is ours; numbers, booleans and null give false.
    /// </summary>
    private static bool NodeContainsVibeLinkCommand(JsonNode? node, string marker, string? exePath = null)
    {
        switch (node)
        {
            case JsonValue value when value.TryGetValue<string>(out var text):
                return IsVibeLinkCommand(text, marker, exePath);
            case JsonObject obj:
                return obj.Any(property => NodeContainsVibeLinkCommand(property.Value, marker, exePath));
            case JsonArray array:
                return array.Any(item => NodeContainsVibeLinkCommand(item, marker, exePath));
            default:
                return false;
        }
    }

    private static bool IsVibeLinkCommand(string text, string marker, string? exePath)
    {
        if (ContainsVibeLinkHook(text, marker, exePath))
        {
            return true;
        }

        // Commands from BuildHookCommand match only here, because their marker lives inside the
        // encoded script.
        var decoded = DecodePowerShellEncodedCommand(text);
        return decoded != null && ContainsVibeLinkHook(decoded, marker, exePath);
    }

    private static bool ContainsVibeLinkHook(string text, string marker, string? exePath)
    {
        // Both checks ignore case; "C:\Tools\VibeLink.exe codex-hook Stop" matches on the marker
        // and "VibeLink".
        if (!text.Contains(marker, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (text.Contains("VibeLink", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Covers a renamed exe: with exePath C:\x\tool.exe, text holding the marker and tool.exe
        // matches.
        return !string.IsNullOrWhiteSpace(exePath) &&
               text.Contains(Path.GetFileName(exePath), StringComparison.OrdinalIgnoreCase);
    }

    private static string? DecodePowerShellEncodedCommand(string command)
    {
        // A null separator splits on whitespace; a flag's value is the next token, so the loop
        // stops one short of the end.
        var parts = command.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        for (var index = 0; index < parts.Length - 1; index++)
        {
            if (!parts[index].Equals("-EncodedCommand", StringComparison.OrdinalIgnoreCase) &&
                !parts[index].Equals("-Encoded", StringComparison.OrdinalIgnoreCase) &&
                !parts[index].Equals("-Enc", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Only the first flag found is decoded; bad base64 gives null without trying later
            // flags.
            try
            {
                return Encoding.Unicode.GetString(Convert.FromBase64String(parts[index + 1]));
            }
            catch
            {
                return null;
            }
        }

        return null;
    }

    private static void WriteRoot(string path, JsonObject root)
    {
        // Creates the folder on first install; the whole file is rewritten indented, so its former
        // formatting is not kept.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, root.ToJsonString(JsonOptions));
    }

    private static bool FileContainsCommand(string path, string exePath, string marker)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        try
        {
            return NodeContainsVibeLinkCommand(LoadRoot(path), marker, exePath);
        }
        catch
        {
            // A file that cannot be read as settings holds no hook that counts.
            return false;
        }
    }

    /// <summary>
    /// Shared by snippets, entries and written files, so all are indented alike.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };
}

/// <summary>
/// Each flag holds one FileContainsCommand result from Status.
/// </summary>
internal sealed record HookInstallStatus(bool CodexInstalled, bool ClaudeInstalled);
