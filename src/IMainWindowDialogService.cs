namespace VibeLink.Windows;

/// <summary>
/// The dialogs and clipboard access that the view model asks of its window.
/// </summary>
public interface IMainWindowDialogService
{
    Task<bool> ConfirmDisconnectAsync();

    Task<bool> ConfirmCloseAsync();

    Task ShowRemoteDisconnectAsync(string message);

    Task<bool> TrySetClipboardTextAsync(string text);
}
