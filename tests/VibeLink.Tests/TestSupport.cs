/*
 * Test support for the VibeLink tests: a headless Avalonia app, a Sandbox that points the
 * program's environment variables at a fresh temporary folder for one test and restores them
 * afterwards, and a fake dialog service. Environment variables are shared by the whole process, so
 * tests run one at a time. Apply loads the config afresh on each call, so it sees the current
 * sandbox's settings. RunHook instead starts the built program in a separate process.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Headless;
using VibeLink.Windows.Tests;
using Xunit;

// The program reads its folders and service from the environment, which is one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: AvaloniaTestApplication(typeof(TestApp))]

namespace VibeLink.Windows.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// A temporary config folder and HOME, and the service settings, for the length of one test.
/// </summary>
internal sealed class Sandbox : IDisposable
{
    private static readonly string[] Names =
        ["VIBELINK_CONFIG_DIR", "VIBELINK_STATE_DIR", "VIBELINK_SERVICE_URL", "VIBELINK_SERVICE_SECRET", "HOME"];

    /// <summary>
    /// This initializer runs before the constructor body, so it captures the variables as they were
    /// before the sandbox changed them.
    /// </summary>
    private readonly Dictionary<string, string?> _saved = Names.ToDictionary(name => name, Environment.GetEnvironmentVariable);

    public Sandbox(string? serviceUrl = null, string? serviceSecret = null)
    {
        Environment.SetEnvironmentVariable("VIBELINK_CONFIG_DIR", Path.Combine(Root, "config"));
        // Removed so that a state folder set in the outer environment cannot leak into the test.
        Environment.SetEnvironmentVariable("VIBELINK_STATE_DIR", null);
        // A null URL or secret removes the variable rather than keeping the outer value.
        Environment.SetEnvironmentVariable("VIBELINK_SERVICE_URL", serviceUrl);
        Environment.SetEnvironmentVariable("VIBELINK_SERVICE_SECRET", serviceSecret);
        Environment.SetEnvironmentVariable("HOME", Directory.CreateDirectory(Path.Combine(Root, "home")).FullName);
    }

    public string Root { get; } = Directory.CreateTempSubdirectory("vibelink-test-").FullName;

    public void Dispose()
    {
        foreach (var (name, value) in _saved)
        {
            Environment.SetEnvironmentVariable(name, value);
        }

        // Deletes the whole temporary tree, including the config and home folders.
        Directory.Delete(Root, true);
    }

    /// <summary>
    /// Records a hook event as the hook command does, in this process.
    /// </summary>
    public static StateTransition Apply(string agent, string eventName, string payload) =>
        new LocalStateStore(VibeLinkConfig.Load()).ApplyEvent(
            HookCommandRunner.BuildEvent(agent, eventName, JsonDocument.Parse(payload).RootElement));

    /// <summary>
    /// Runs the built program as the tools run it: a hook command with the payload on stdin.
    /// </summary>
    public static int RunHook(string command, string eventName, string payload)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            StandardInputEncoding = new UTF8Encoding(false),
            UseShellExecute = false
        };
        start.ArgumentList.Add(typeof(HookCommandRunner).Assembly.Location);
        start.ArgumentList.Add(command);
        start.ArgumentList.Add(eventName);
        using var process = Process.Start(start)!;
        process.StandardInput.Write(payload);
        // Closing stdin marks the end of the payload, which lets the hook finish reading before
        // WaitForExit.
        process.StandardInput.Close();
        process.WaitForExit();
        return process.ExitCode;
    }
}

/// <summary>
/// The confirm value answers both the disconnect question and the close question.
/// </summary>
internal sealed class FakeDialogs(bool confirm = true, bool clipboard = true) : IMainWindowDialogService
{
    public string? Clipboard { get; private set; }
    public string? RemoteDisconnectMessage { get; private set; }

    public Task<bool> ConfirmDisconnectAsync() => Task.FromResult(confirm);

    public Task<bool> ConfirmCloseAsync() => Task.FromResult(confirm);

    public Task ShowRemoteDisconnectAsync(string message)
    {
        RemoteDisconnectMessage = message;
        return Task.CompletedTask;
    }

    public Task<bool> TrySetClipboardTextAsync(string text)
    {
        // With clipboard set to false the copy fails: nothing is kept and false is returned.
        Clipboard = clipboard ? text : null;
        return Task.FromResult(clipboard);
    }
}
