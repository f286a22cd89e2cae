/*
 * Entry point that runs a hook command when the arguments call for one, and otherwise opens the
 * Avalonia desktop app.
 */
using Avalonia;

namespace VibeLink.Windows;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // A non-null result means the runner handled the arguments: it becomes the exit code, and
        // no window opens.
        if (HookCommandRunner.TryRunAsync(args).GetAwaiter().GetResult() is int code)
        {
            Environment.ExitCode = code;
            return;
        }

        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
