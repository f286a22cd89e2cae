/*
 * Code-behind for the main window. It hands itself to the view model as the dialog service, builds
 * its modal dialogs in code, polls pairing status on an 8-second timer and asks for confirmation
 * before closing. Six single-character pairing boxes are kept filling strictly left to right:
 * tunnel key and pointer handlers, focus redirection and hit-test toggling all steer input to the
 * first empty box. `_lastPairDigitTexts` mirrors each box's accepted value and is pushed to the
 * view model through `SetPairDigit`. A set of boolean flags keeps handlers from reacting to the
 * window's own programmatic text and focus changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace VibeLink.Windows
{
    public partial class MainWindow : Window, IMainWindowDialogService
    {
        /// <summary>
        /// Shared by every dialog built in this window; secondary body text uses the muted brush
        /// below.
        /// </summary>
        private static readonly IBrush DialogBackgroundBrush = SolidColorBrush.Parse("#1D1D1D");
        private static readonly IBrush DialogMutedTextBrush = SolidColorBrush.Parse("#A9A9A9");

        private readonly DispatcherTimer _pairStatusTimer;
        private readonly MainWindowViewModel _viewModel;
        /// <summary>
        /// Last accepted cleaned value per box, indexed like `PairDigitBoxes()`. It restores a box
        /// when an out-of-order deletion is refused, and it tells Backspace which box to clear.
        /// </summary>
        private readonly string[] _lastPairDigitTexts = new string[6];
        /// <summary>
        /// True while the close confirmation is open, so further close requests are cancelled
        /// without opening a second dialog.
        /// </summary>
        private bool _isConfirmingClose;
        /// <summary>
        /// Set only after the user confirms, so the follow-up `Close()` passes straight through the
        /// Closing handler.
        /// </summary>
        private bool _allowClose;
        /// <summary>
        /// Suppresses `PairDigitBox_TextChanged` while `SetPairDigitText` writes a box itself.
        /// </summary>
        private bool _isUpdatingPairDigitText;
        /// <summary>
        /// True from posting a focus redirect until it runs, so the resulting GotFocus is not
        /// redirected again.
        /// </summary>
        private bool _isRedirectingPairDigitFocus;
        private bool _isDeletingPairDigitFocus;
        /// <summary>
        /// Keeps an Enter press from starting a second submission while one is executing.
        /// </summary>
        private bool _isSubmittingPairCode;

        public MainWindow()
        {
            InitializeComponent();
            // The view model gets this window as its `IMainWindowDialogService`, so it can raise
            // confirmations, the disconnect notice and clipboard writes.
            _viewModel = new MainWindowViewModel(this);
            DataContext = _viewModel;
            foreach (var pairDigitBox in PairDigitBoxes())
            {
                // Tunnel routing runs these handlers before the TextBox's own handling. Marking
                // Backspace, Delete or Enter as handled keeps the TextBox from editing its text
                // itself.
                pairDigitBox.AddHandler(
                    InputElement.KeyDownEvent,
                    PairDigitBox_KeyDown,
                    RoutingStrategies.Tunnel);
                // Catching the press on its way in lets a click on the wrong box be swallowed
                // before the box takes focus.
                pairDigitBox.AddHandler(
                    InputElement.PointerPressedEvent,
                    PairDigitBox_PointerPressed,
                    RoutingStrategies.Tunnel);
            }

            // With every box empty, this leaves only the first box clickable.
            RefreshPairDigitHitTesting();
            _pairStatusTimer = new DispatcherTimer
            {
                Interval = System.TimeSpan.FromSeconds(8)
            };
            _pairStatusTimer.Tick += PairStatusTimer_Tick;
            _pairStatusTimer.Start();
            Opened += MainWindow_Opened;
            Closing += MainWindow_Closing;
        }

        private void MainWindow_Opened(object? sender, System.EventArgs e)
        {
            // Posted so focus is set after opening finishes. Focus goes to the first empty box, or
            // to the last box when all six are filled.
            Dispatcher.UIThread.Post(() =>
            {
                if (PairDigit0.IsEnabled)
                {
                    FocusPairDigit(AllowedPairDigitFocusIndex(PairDigitBoxes()));
                }
            });
        }

        /// <summary>
        /// Returns true only when the confirm button closes the dialog. Closing it any other way
        /// gives `ShowDialog&lt;bool&gt;` the default, false.
        /// </summary>
        public Task<bool> ConfirmDisconnectAsync()
        {
            return ShowConfirmationDialogAsync(
                title: "断开 VibeLink",
                width: 360,
                height: 190,
                heading: "是否断开 VibeLink？",
                body: "断开后，这台 Windows 电脑将停止使用当前配对凭据同步状态。",
                cancelText: "取消",
                confirmText: "断开");
        }

        public Task<bool> ConfirmCloseAsync()
        {
            return ShowConfirmationDialogAsync(
                title: "退出 VibeLink",
                width: 380,
                height: 190,
                heading: "是否退出 VibeLink？",
                body: "这将断开Windows与iPhone的连接，确定退出吗？",
                cancelText: "取消",
                confirmText: "断开并退出");
        }

        /// <summary>
        /// A one-button notice that completes once the user dismisses it; its result is ignored.
        /// </summary>
        public async Task ShowRemoteDisconnectAsync(string message)
        {
            var dialog = new Window
            {
                Title = "VibeLink 已断开",
                Width = 360,
                Height = 170,
                Background = DialogBackgroundBrush,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResize = false,
                Content = new StackPanel
                {
                    Margin = new Thickness(24),
                    Spacing = 16,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "VibeLink 已断开",
                            FontSize = 17,
                            FontWeight = FontWeight.SemiBold
                        },
                        new TextBlock
                        {
                            Text = message,
                            TextWrapping = TextWrapping.Wrap,
                            FontSize = 13,
                            Foreground = DialogMutedTextBrush
                        },
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            HorizontalAlignment = HorizontalAlignment.Right,
                            Children =
                            {
                                CreateDialogButton(
                                    "知道了",
                                    isDefault: true,
                                    window => window.Close(true))
                            }
                        }
                    }
                }
            };
            await dialog.ShowDialog<bool>(this);
        }

        private async void AboutButton_Click(object? sender, RoutedEventArgs e)
        {
            await ShowAboutDialogAsync();
        }

        private async Task ShowAboutDialogAsync()
        {
            var websiteButton = new Button
            {
                Content = "访问官网",
                MinWidth = 120,
                MinHeight = 38,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            websiteButton.Classes.Add("primary");
            // Clicking hands a fixed address to `OpenWebsite`, which opens it through the shell.
            websiteButton.Click += (_, _) => OpenWebsite("https://vendor.example");

            var dialog = new Window
            {
                Title = "关于此App",
                Width = 360,
                Height = 280,
                Background = DialogBackgroundBrush,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResize = false,
                Content = new Grid
                {
                    Margin = new Thickness(24),
                    RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                    Children =
                    {
                        new StackPanel
                        {
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Spacing = 6,
                            Children =
                            {
                                new TextBlock
                                {
                                    Text = "VibeLink",
                                    FontSize = 28,
                                    FontWeight = FontWeight.Bold,
                                    TextAlignment = TextAlignment.Center
                                },
                                new TextBlock
                                {
                                    Text = "app版本：1.0.1",
                                    FontSize = 14,
                                    Foreground = DialogMutedTextBrush,
                                    TextAlignment = TextAlignment.Center
                                }
                            }
                        },
                        new TextBlock
                        {
                            [Grid.RowProperty] = 1,
                            Text = "Example Vendor Co., Ltd.",
                            FontSize = 13,
                            Foreground = DialogMutedTextBrush,
                            TextAlignment = TextAlignment.Center,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center
                        },
                        new StackPanel
                        {
                            [Grid.RowProperty] = 2,
                            Orientation = Orientation.Horizontal,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Children = { websiteButton }
                        }
                    }
                }
            };
            // The non-generic `ShowDialog` completes when the dialog closes and carries no result.
            await dialog.ShowDialog(this);
        }

        /// <summary>
        /// `UseShellExecute` passes the address to the operating system's default handler rather
        /// than launching it as an executable. Any failure is swallowed, so the dialog stays
        /// usable.
        /// </summary>
        private static void OpenWebsite(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch
            {
                // The website button should not break the desktop UI when no browser is available.
            }
        }

        /// <summary>
        /// Returns false without writing when no clipboard is reachable from this window's top
        /// level, and true once `SetTextAsync` has completed.
        /// </summary>
        public async Task<bool> TrySetClipboardTextAsync(string text)
        {
            if (GetTopLevel(this)?.Clipboard is not { } clipboard)
            {
                return false;
            }

            await clipboard.SetTextAsync(text);
            return true;
        }

        /// <summary>
        /// The handler returns to the caller at its first await, so cancellation has to be decided
        /// synchronously. The close is cancelled up front and then repeated after the user
        /// confirms. For example, close clicked → cancelled → dialog → confirm → `_allowClose` set
        /// → `Close()` re-enters and returns at the first check.
        /// </summary>
        private async void MainWindow_Closing(object? sender, WindowClosingEventArgs e)
        {
            if (_allowClose || !_viewModel.ShouldPromptBeforeClose)
            {
                return;
            }

            e.Cancel = true;
            // A second close request while the dialog is open stays cancelled and opens nothing.
            if (_isConfirmingClose)
            {
                return;
            }

            _isConfirmingClose = true;
            try
            {
                if (!await _viewModel.ConfirmDisconnectForCloseAsync())
                {
                    return;
                }

                _allowClose = true;
                Close();
            }
            finally
            {
                // Resetting on a refusal or an exception lets the next close attempt prompt again.
                _isConfirmingClose = false;
            }
        }

        /// <summary>
        /// Runs on every 8-second tick for as long as the timer runs.
        /// </summary>
        private async void PairStatusTimer_Tick(object? sender, System.EventArgs e)
        {
            await _viewModel.PollPairStatusAsync();
        }

        /// <summary>
        /// A press on any box other than the allowed one is swallowed and focus moves there. For
        /// example, with boxes 0–1 filled, clicking box 4 focuses box 2.
        /// </summary>
        private void PairDigitBox_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (sender is not TextBox textBox || !textBox.IsEnabled)
            {
                return;
            }

            var boxes = PairDigitBoxes();
            var index = System.Array.IndexOf(boxes, textBox);
            var targetIndex = AllowedPairDigitFocusIndex(boxes);
            if (index == targetIndex)
            {
                return;
            }

            e.Handled = true;
            FocusPairDigit(targetIndex);
        }

        /// <summary>
        /// Catches focus that arrives by other means, such as Tab. Moves already in progress and
        /// read-only boxes are left alone.
        /// </summary>
        private void PairDigitBox_GotFocus(object? sender, GotFocusEventArgs e)
        {
            if (_isRedirectingPairDigitFocus || _isDeletingPairDigitFocus)
            {
                return;
            }

            if (sender is not TextBox textBox || textBox.IsReadOnly)
            {
                return;
            }

            var boxes = PairDigitBoxes();
            var index = System.Array.IndexOf(boxes, textBox);
            var targetIndex = AllowedPairDigitFocusIndex(boxes);
            if (index < 0 || index == targetIndex)
            {
                return;
            }

            _isRedirectingPairDigitFocus = true;
            // The redirect is deferred until the current focus change has finished. The flag stays
            // set until then, so the posted `Focus()` is not redirected again.
            Dispatcher.UIThread.Post(() =>
            {
                boxes[targetIndex].Focus();
                RefreshPairDigitHitTesting();
                _isRedirectingPairDigitFocus = false;
            });
        }

        /// <summary>
        /// Enter submits the code. Backspace and Delete clear the last accepted digit whichever box
        /// has focus, so deletion always runs right to left.
        /// </summary>
        private void PairDigitBox_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                TrySubmitPairCode();
                return;
            }

            // Any other key falls through to the TextBox for normal typing.
            if (e.Key is not (Key.Back or Key.Delete))
            {
                return;
            }

            e.Handled = true;

            var boxes = PairDigitBoxes();
            var lastAcceptedIndex = LastAcceptedPairDigitIndex();
            if (lastAcceptedIndex < 0)
            {
                return;
            }

            SetPairDigitText(boxes[lastAcceptedIndex], "");
            AcceptPairDigit(lastAcceptedIndex, "");
            var rebuiltIndex = LastAcceptedPairDigitIndex();
            _isDeletingPairDigitFocus = true;
            // Focus lands just after the new last digit. For example, with 0–2 accepted, box 2 is
            // cleared, the rebuilt index is 1 and box 2 is focused; with only box 0 accepted, box
            // 0 is focused. The index can never exceed the cleared one, so it stays in range.
            boxes[rebuiltIndex >= 0 ? rebuiltIndex + 1 : 0].Focus();
            RefreshPairDigitHitTesting();
            // A second refresh runs after the queued focus work. The deletion flag stays set until
            // then, so GotFocus does not redirect this move.
            Dispatcher.UIThread.Post(() =>
            {
                RefreshPairDigitHitTesting();
                _isDeletingPairDigitFocus = false;
            });
        }

        private void TrySubmitPairCode()
        {
            // Focus is moved off the digit boxes before the command runs.
            if (_isSubmittingPairCode || !_viewModel.PairCommand.CanExecute(null))
            {
                return;
            }

            try
            {
                _isSubmittingPairCode = true;
                ClearPairInputFocus();
                _viewModel.PairCommand.Execute(null);
            }
            finally
            {
                _isSubmittingPairCode = false;
            }
        }

        private void PairButton_Click(object? sender, RoutedEventArgs e)
        {
            if (!_viewModel.PairCommand.CanExecute(null))
            {
                return;
            }

            ClearPairInputFocus();
            _viewModel.PairCommand.Execute(null);
            // Refreshed after execution so hit testing reflects any change the command made to the
            // boxes.
            RefreshPairDigitHitTesting();
        }

        private void ClearPairInputFocus()
        {
            // Moving focus to the pair button takes it off every digit box.
            PairButton.Focus();
            RefreshPairDigitHitTesting();
        }

        /// <summary>
        /// Normalises the edited box, then enforces the left-to-right order when the user is typing
        /// in it. Changes to an unfocused box are accepted and the whole mirror is resynced from
        /// the boxes.
        /// </summary>
        private void PairDigitBox_TextChanged(object? sender, TextChangedEventArgs e)
        {
            if (_isUpdatingPairDigitText)
            {
                return;
            }

            if (sender is not TextBox textBox)
            {
                return;
            }

            var boxes = PairDigitBoxes();
            var index = System.Array.IndexOf(boxes, textBox);
            if (index < 0)
            {
                return;
            }

            // For example, " a7" trims to "a7", uppercases to "A7" and keeps only "A"; "-" becomes
            // "".
            var cleanValue = CleanPairDigit(textBox.Text ?? "");
            if (textBox.Text != cleanValue)
            {
                SetPairDigitText(textBox, cleanValue);
            }

            if (!textBox.IsFocused)
            {
                AcceptPairDigit(index, cleanValue);
                SyncAcceptedPairDigitsFromBoxes();
                return;
            }

            // Typing ahead of a gap is undone. For example, typing into box 2 while box 0 is empty
            // clears box 2 and focuses box 0.
            if (cleanValue.Length > 0 && HasEmptyPairDigitBefore(boxes, index))
            {
                SetPairDigitText(textBox, "");
                AcceptPairDigit(index, "");
                FocusPairDigit(FirstEmptyPairDigitIndex(boxes));
                return;
            }

            // Clearing a middle box is refused. Its previous accepted text comes back, and focus
            // moves to the last filled box.
            if (cleanValue.Length == 0 && HasFilledPairDigitAfter(boxes, index))
            {
                SetPairDigitText(textBox, _lastPairDigitTexts[index]);
                FocusPairDigit(LastFilledPairDigitIndex(boxes));
                return;
            }

            AcceptPairDigit(index, cleanValue);

            // A single character advances focus; the last box keeps focus.
            if (cleanValue.Length == 1)
            {
                FocusNextPairDigit(textBox);
            }
        }

        private void FocusNextPairDigit(TextBox current)
        {
            var boxes = PairDigitBoxes();
            var index = System.Array.IndexOf(boxes, current);
            if (index >= 0 && index < boxes.Length - 1)
            {
                boxes[index + 1].Focus();
                RefreshPairDigitHitTesting();
            }
        }

        /// <summary>
        /// A new array on each call, always in this order; a box's index in it is its digit
        /// position everywhere else.
        /// </summary>
        private TextBox[] PairDigitBoxes()
        {
            return new[]
            {
                PairDigit0,
                PairDigit1,
                PairDigit2,
                PairDigit3,
                PairDigit4,
                PairDigit5
            };
        }

        /// <summary>
        /// Updates the mirror and the view model together; out-of-range indexes are ignored.
        /// </summary>
        private void AcceptPairDigit(int index, string value)
        {
            if (index < 0 || index >= _lastPairDigitTexts.Length)
            {
                return;
            }

            _lastPairDigitTexts[index] = value;
            _viewModel.SetPairDigit(index, value);
            RefreshPairDigitHitTesting();
        }

        /// <summary>
        /// Only the mirror is resynced here; the view model receives just the single index passed
        /// to `AcceptPairDigit`.
        /// </summary>
        private void SyncAcceptedPairDigitsFromBoxes()
        {
            var boxes = PairDigitBoxes();
            for (var index = 0; index < boxes.Length; index++)
            {
                _lastPairDigitTexts[index] = CleanPairDigit(boxes[index].Text ?? "");
            }

            RefreshPairDigitHitTesting();
        }

        private void SetPairDigitText(TextBox textBox, string value)
        {
            _isUpdatingPairDigitText = true;
            textBox.Text = value;
            // The caret moves to the end of the new text.
            textBox.CaretIndex = value.Length;
            _isUpdatingPairDigitText = false;
        }

        private void FocusPairDigit(int index)
        {
            var boxes = PairDigitBoxes();
            if (index >= 0 && index < boxes.Length)
            {
                boxes[index].Focus();
                RefreshPairDigitHitTesting();
            }
        }

        /// <summary>
        /// Only the allowed box can receive pointer input, and only while it is enabled, so the
        /// mouse can reach just the next box to fill.
        /// </summary>
        private void RefreshPairDigitHitTesting()
        {
            var boxes = PairDigitBoxes();
            var allowedIndex = AllowedPairDigitFocusIndex(boxes);
            for (var index = 0; index < boxes.Length; index++)
            {
                boxes[index].IsHitTestVisible = boxes[index].IsEnabled && index == allowedIndex;
                boxes[index].Cursor = new Cursor(StandardCursorType.Arrow);
            }
        }

        /// <summary>
        /// For example, with boxes 0–3 filled the result is 4; with all six filled it is 5, so the
        /// last box stays reachable.
        /// </summary>
        private static int AllowedPairDigitFocusIndex(TextBox[] boxes)
        {
            var firstEmptyIndex = FirstEmptyPairDigitIndex(boxes);
            return firstEmptyIndex >= 0 ? firstEmptyIndex : boxes.Length - 1;
        }

        /// <summary>
        /// Returns -1 when all six boxes hold a valid character.
        /// </summary>
        private static int FirstEmptyPairDigitIndex(TextBox[] boxes)
        {
            for (var index = 0; index < boxes.Length; index++)
            {
                if (string.IsNullOrEmpty(CleanPairDigit(boxes[index].Text ?? "")))
                {
                    return index;
                }
            }

            return -1;
        }

        private static int LastFilledPairDigitIndex(TextBox[] boxes)
        {
            for (var index = boxes.Length - 1; index >= 0; index--)
            {
                if (!string.IsNullOrEmpty(CleanPairDigit(boxes[index].Text ?? "")))
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// Reads the accepted mirror rather than the live box text; returns -1 when nothing is
        /// accepted.
        /// </summary>
        private int LastAcceptedPairDigitIndex()
        {
            for (var index = _lastPairDigitTexts.Length - 1; index >= 0; index--)
            {
                if (!string.IsNullOrEmpty(_lastPairDigitTexts[index]))
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// Trims, uppercases, then keeps at most the first ASCII letter or digit. Input with none
        /// gives an empty string.
        /// </summary>
        private static string CleanPairDigit(string value)
        {
            var allowed = value.Trim().ToUpperInvariant()
                .Where(IsAsciiLetterOrDigit)
                .Take(1)
                .ToArray();
            return new string(allowed);
        }

        private static bool IsAsciiLetterOrDigit(char value)
        {
            // Uppercase A–Z and 0–9 only; lowercase input was already uppercased by the caller.
            return value is >= '0' and <= '9' or >= 'A' and <= 'Z';
        }

        private static bool HasEmptyPairDigitBefore(TextBox[] boxes, int currentIndex)
        {
            // For index 0 the range is empty, so the result is false.
            return Enumerable.Range(0, currentIndex)
                .Any(index => string.IsNullOrEmpty(CleanPairDigit(boxes[index].Text ?? "")));
        }

        private static bool HasFilledPairDigitAfter(TextBox[] boxes, int currentIndex)
        {
            // For the last index the range has length 0, so the result is false.
            return Enumerable.Range(currentIndex + 1, boxes.Length - currentIndex - 1)
                .Any(index => !string.IsNullOrEmpty(CleanPairDigit(boxes[index].Text ?? "")));
        }

        /// <summary>
        /// Cancel closes the dialog with false. Confirm is the default button, carries the danger
        /// class and closes it with true.
        /// </summary>
        private async Task<bool> ShowConfirmationDialogAsync(
            string title,
            double width,
            double height,
            string heading,
            string body,
            string cancelText,
            string confirmText)
        {
            var dialog = new Window
            {
                Title = title,
                Width = width,
                Height = height,
                Background = DialogBackgroundBrush,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResize = false,
                Content = new Grid
                {
                    Margin = new Thickness(24),
                    RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                    Children =
                    {
                        new StackPanel
                        {
                            Spacing = 16,
                            Children =
                            {
                                new TextBlock
                                {
                                    Text = heading,
                                    FontSize = 17,
                                    FontWeight = FontWeight.SemiBold
                                },
                                new TextBlock
                                {
                                    Text = body,
                                    TextWrapping = TextWrapping.Wrap,
                                    FontSize = 13,
                                    Foreground = DialogMutedTextBrush
                                }
                            }
                        },
                        new StackPanel
                        {
                            [Grid.RowProperty] = 2,
                            Orientation = Orientation.Horizontal,
                            HorizontalAlignment = HorizontalAlignment.Right,
                            Spacing = 14,
                            Children =
                            {
                                CreateDialogButton(
                                    cancelText,
                                    isDefault: false,
                                    window => window.Close(false)),
                                CreateDialogButton(
                                    confirmText,
                                    isDefault: true,
                                    window => window.Close(true),
                                    isDanger: true)
                            }
                        }
                    }
                }
            };

            return await dialog.ShowDialog<bool>(this);
        }

        /// <summary>
        /// The handler looks up its window through the visual root at click time, because the
        /// button is created before the window that will hold it. Clicks while the button has no
        /// window root do nothing.
        /// </summary>
        private static Button CreateDialogButton(
            string text,
            bool isDefault,
            System.Action<Window> close,
            bool isDanger = false)
        {
            var button = new Button
            {
                Content = text,
                MinWidth = 96,
                MinHeight = 38,
                IsDefault = isDefault,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            if (isDanger)
            {
                button.Classes.Add("danger");
            }
            button.Click += (_, _) =>
            {
                if (button.GetVisualRoot() is Window window)
                {
                    close(window);
                }
            };
            return button;
        }
    }
}
