/*
 * Shows a title and a status text beside an icon whose glyph and circle brush depend on the
 * status. It renders once with the empty defaults, then again whenever either styled property
 * changes, from code or from a binding.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace VibeLink.Windows;

public partial class HookBadge : UserControl
{
    public static readonly StyledProperty<string> TitleProperty =
        AvaloniaProperty.Register<HookBadge, string>(nameof(Title), "");

    public static readonly StyledProperty<string> StatusProperty =
        AvaloniaProperty.Register<HookBadge, string>(nameof(Status), "");

    public HookBadge()
    {
        InitializeComponent();
        // UpdateText writes into the named parts that InitializeComponent sets up, so it must run
        // after that call.
        UpdateText();
        PropertyChanged += (_, e) =>
        {
            if (e.Property == TitleProperty || e.Property == StatusProperty)
            {
                UpdateText();
            }
        };
    }

    public string Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Status
    {
        get => GetValue(StatusProperty);
        set => SetValue(StatusProperty, value);
    }

    private void UpdateText()
    {
        // Only the exact text 已安装 counts as installed; any other status, including empty, gets the
        // "!" icon.
        var installed = Status == "已安装";
        TitleText.Text = Title;
        StatusText.Text = Status;
        StatusIconText.Text = installed ? "✓" : "!";
        StatusIconText.Foreground = SolidColorBrush.Parse("#101010");
        StatusIconCircle.Background = installed
            ? SolidColorBrush.Parse("#30D158")
            : SolidColorBrush.Parse("#FF9F0A");
    }
}
