using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Channels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;

namespace VibeLink.Windows;

public partial class MainWindow : Window, IMainWindowDialogService
{
    /// <summary>
    /// Shared by every dialog this window builds, so all dialogs get the same dark background;
    /// static, so it is parsed once.
    /// </summary>
    private static readonly IBrush DialogBackgroundBrush = SolidColorBrush.Parse("#1D1D1D");
    /// <summary>
    /// Grey for secondary dialog text, so it reads as less prominent than the main text on that
    /// background.
    /// </summary>
    private static readonly IBrush DialogMutedTextBrush = SolidColorBrush.Parse("#A9A9A9");
}
