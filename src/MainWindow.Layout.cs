/*
 * Builds the main window's whole control tree in code: the window gets its size and background,
 * then a grid stacks a header, a one-pixel divider and a scrolling column of four titled cards.
 * Almost every changing value is a Binding by property path, so texts, visibility, enabled state
 * and commands resolve against the window's DataContext instead of being set here. The card
 * builders that create named controls register them in one NameScope passed down from
 * InitializeComponent, which attaches that scope to the window and completes it only after every
 * card exists; the FindControl properties read through it. Section, CommandButton and IconLabel
 * give all cards a shared frame and icon-plus-text content, leaving the look to style classes and
 * brushes looked up by key.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;

namespace VibeLink.Windows;

public partial class MainWindow : Window, IMainWindowDialogService
{
    /// <summary>
    /// Shared by every icon TextBlock; the escaped glyph strings passed to IconLabel and the status
    /// dot are code points in this font, so they rely on it being available on the machine.
    /// </summary>
    private static readonly FontFamily IconFont = new("Segoe Fluent Icons");

    // The controls that InitializeComponent registers in the window's name scope.
    private TextBox PairDigit0 => this.FindControl<TextBox>("PairDigit0")!;
    private TextBox PairDigit1 => this.FindControl<TextBox>("PairDigit1")!;
    private TextBox PairDigit2 => this.FindControl<TextBox>("PairDigit2")!;
    private TextBox PairDigit3 => this.FindControl<TextBox>("PairDigit3")!;
    private TextBox PairDigit4 => this.FindControl<TextBox>("PairDigit4")!;
    private TextBox PairDigit5 => this.FindControl<TextBox>("PairDigit5")!;
    private Button PairButton => this.FindControl<Button>("PairButton")!;

    /// <summary>
    /// The rows 88,1,* give a fixed header, a one-pixel divider and a body that takes the remaining
    /// height. The body StackPanel sits in a ScrollViewer because it grows with its cards. Its 22
    /// padding matches the header's side margins, so the two stay aligned. Every registration by
    /// BuildPairingCard and BuildDebugCard must happen before Complete, since Avalonia rejects
    /// registrations into a completed scope. The scope is only attached to the window at the end,
    /// so no FindControl lookup works until this method returns.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        Title = "VibeLink";
        Width = 1040;
        Height = 930;
        MinWidth = 860;
        MinHeight = 680;
        Background = FindBrush("AppBackgroundBrush");
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ExtendClientAreaToDecorationsHint = false;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.None };

        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("88,1,*"),
            Background = FindBrush("AppBackgroundBrush")
        };

        root.Children.Add(BuildHeader());

        var separator = new Border { Background = FindBrush("AppStrokeSoftBrush") };
        Grid.SetRow(separator, 1);
        root.Children.Add(separator);

        var body = new StackPanel
        {
            Spacing = 18,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Children =
            {
                Section("VibeLink 配对 / 同步", BuildPairingCard(nameScope)),
                Section("Hook 管理", BuildHookCard()),
                Section("会话", BuildSessionCard()),
                Section("调试", BuildDebugCard(nameScope))
            }
        };

        var scrollViewer = new ScrollViewer
        {
            Padding = new Thickness(22),
            Content = body
        };
        Grid.SetRow(scrollViewer, 2);
        root.Children.Add(scrollViewer);

        Content = root;

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// A key whose value is not a brush, or that does not resolve, comes back as null through the
    /// as-cast, leaving the property it is assigned to without a brush.
    /// </summary>
    private IBrush? FindBrush(string key) => this.FindResource(key) as IBrush;

    /// <summary>
    /// Columns 46,*,Auto hold the 34-wide logo with some spare room, the title block taking all
    /// remaining width, and the about button sized to its content.
    /// </summary>
    private Control BuildHeader()
    {
        var header = new Grid
        {
            Margin = new Thickness(22, 0, 22, 0),
            ColumnDefinitions = new ColumnDefinitions("46,*,Auto")
        };
        Grid.SetRow(header, 0);

        // The paths are drawn in a 48 by 48 coordinate space, and the Viewbox scales it down to 34
        // by 34. That is a factor of about 0.71, so the 5-unit stroke renders near 3.5 pixels.
        var logo = new Canvas { Width = 48, Height = 48 };
        logo.Children.Add(LogoStroke("M18 33 L12 39 C8.5 42.5 4.5 42.5 2 40 C-0.5 37.5 -0.5 33.5 3 30 L13 20 C16.5 16.5 20.5 16.5 23 19 C24.5 20.5 25 22.5 24.5 24.5", true));
        logo.Children.Add(LogoStroke("M30 15 L36 9 C39.5 5.5 43.5 5.5 46 8 C48.5 10.5 48.5 14.5 45 18 L35 28 C31.5 31.5 27.5 31.5 25 29 C23.5 27.5 23 25.5 23.5 23.5", true));
        // A single straight segment has no corners, so this stroke skips the round join the two
        // curved strokes use.
        logo.Children.Add(LogoStroke("M17 31 L31 17", false));

        header.Children.Add(new Viewbox
        {
            Width = 34,
            Height = 34,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Child = logo
        });

        var titles = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 3,
            Children =
            {
                new TextBlock { Text = "VibeLink", FontSize = 21, FontWeight = FontWeight.Bold },
                new TextBlock
                {
                    Text = "把 Windows 上 Codex / Claude 的任务状态同步到 iPhone，由 VibeLink 统一处理提醒。",
                    FontSize = 14,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = FindBrush("AppTextMutedBrush")
                }
            }
        };
        Grid.SetColumn(titles, 1);
        header.Children.Add(titles);

        // Unlike the card buttons, this one uses a Click handler rather than a bound command.
        var aboutButton = new Button
        {
            VerticalAlignment = VerticalAlignment.Center,
            MinHeight = 31,
            Padding = new Thickness(11, 5, 11, 5),
            Content = IconLabel("\uE946", "关于此App", 8, 16)
        };
        aboutButton.Click += AboutButton_Click;
        Grid.SetColumn(aboutButton, 2);
        header.Children.Add(aboutButton);

        return header;
    }

    /// <summary>
    /// Every logo stroke uses the accent brush, thickness 5 and round caps. The fill is
    /// transparent, so only the outline of each path shows.
    /// </summary>
    private Path LogoStroke(string data, bool roundJoin)
    {
        var path = new Path
        {
            Stroke = FindBrush("AppAccentBrush"),
            StrokeThickness = 5,
            StrokeLineCap = PenLineCap.Round,
            Fill = Brushes.Transparent,
            Data = Geometry.Parse(data)
        };
        // Round joins only matter where a path has corners between segments, which is why the
        // caller chooses per path.
        if (roundJoin)
        {
            path.StrokeJoin = PenLineJoin.Round;
        }
        return path;
    }

    private Control BuildPairingCard(NameScope nameScope)
    {
        // A 20 by 20 border with corner radius 10 renders as a circle. Its colour and its glyph
        // both come from bindings, while the glyph colour stays a fixed opaque dark tone, whatever
        // the theme.
        var statusDot = new Border
        {
            Width = 20,
            Height = 20,
            CornerRadius = new CornerRadius(10),
            VerticalAlignment = VerticalAlignment.Center,
            [!Border.BackgroundProperty] = new Binding("PairStatusIconBackground"),
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("PairStatusIconText"),
                Classes = { "icon" },
                FontFamily = IconFont,
                FontSize = 11,
                FontWeight = FontWeight.Bold,
                Foreground = new SolidColorBrush(Color.FromUInt32(0xFF101010)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center
            }
        };

        // Two lines: the dot beside the bound status text, and under it the last-sync text in the
        // muted brush.
        var status = new StackPanel
        {
            Spacing = 3,
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    Children =
                    {
                        statusDot,
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("VibeLinkStatusText"),
                            FontSize = 17,
                            FontWeight = FontWeight.Bold
                        }
                    }
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("LastSyncText"),
                    FontSize = 14,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = FindBrush("AppTextMutedBrush")
                }
            }
        };

        var pairRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Six boxes, each limited to one character and two-way bound to the matching PairDigit0 to
        // PairDigit5 property. They are all enabled only while IsNotPaired is true, so the code
        // cannot be edited once paired.
        for (var i = 0; i < 6; i++)
        {
            var digit = new TextBox
            {
                Name = $"PairDigit{i}",
                Classes = { "pair-digit" },
                TextAlignment = TextAlignment.Center,
                MaxLength = 1,
                [!TextBox.TextProperty] = new Binding($"PairDigit{i}") { Mode = BindingMode.TwoWay },
                [!InputElement.IsEnabledProperty] = new Binding("IsNotPaired")
            };
            // Both handlers are shared by all six boxes; they tell which box raised the event from
            // the sender, not from a per-box closure.
            digit.GotFocus += PairDigitBox_GotFocus;
            digit.TextChanged += PairDigitBox_TextChanged;
            // Each digit box is registered as PairDigit0 to PairDigit5. Code that moves focus
            // between boxes by name depends on this exact pattern and on the count of six matching
            // the PairDigit0..5 bindings.
            nameScope.Register(digit.Name, digit);
            pairRow.Children.Add(digit);
        }

        // Visible only while IsNotPaired and enabled by CanPair; pairing runs through the Click
        // handler, not a command, so CanPair alone decides whether it can be pressed.
        var pairButton = new Button
        {
            Name = "PairButton",
            Margin = new Thickness(4, 0, 0, 0),
            MinWidth = 82,
            Classes = { "primary" },
            [!Visual.IsVisibleProperty] = new Binding("IsNotPaired"),
            [!InputElement.IsEnabledProperty] = new Binding("CanPair"),
            Content = IconLabel("\uEC61", "配对", 8, 15)
        };
        pairButton.Click += PairButton_Click;
        nameScope.Register("PairButton", pairButton);
        pairRow.Children.Add(pairButton);

        // Shown while IsPaired, so if the view model keeps IsPaired and IsNotPaired opposite, only
        // one of the pair and disconnect buttons is visible at a time. With a bound command, its
        // enabled state follows the command's CanExecute.
        var disconnectButton = new Button
        {
            Name = "DisconnectButton",
            Classes = { "danger" },
            [!Visual.IsVisibleProperty] = new Binding("IsPaired"),
            [!Button.CommandProperty] = new Binding("DisconnectCommand"),
            Content = IconLabel("\uE711", "断开", 8, 15)
        };
        nameScope.Register("DisconnectButton", disconnectButton);
        pairRow.Children.Add(disconnectButton);

        // The pair id uses a comma-separated font family, so Consolas is used when Cascadia Mono
        // is not installed.
        return new StackPanel
        {
            Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Children =
            {
                status,
                pairRow,
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("PairIdText"),
                    FontFamily = new FontFamily("Cascadia Mono, Consolas"),
                    FontSize = 13,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = FindBrush("AppTextMutedBrush")
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 9,
                    Children =
                    {
                        CommandButton("CheckVibeLinkCommand", "\uE774", "检查 VibeLink"),
                        CommandButton("PublishCommand", "\uE8A7", "立即同步状态", true)
                    }
                }
            }
        };
    }

    /// <summary>
    /// Each HookBadge gets a fixed title and a bound Status, one for Codex and one for Claude Code.
    /// Below them sit four command buttons, of which only install is styled primary, and the
    /// wrapping agent path text.
    /// </summary>
    private Control BuildHookCard()
    {
        return new StackPanel
        {
            Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 12,
                    Children =
                    {
                        new HookBadge
                        {
                            Title = "Codex",
                            [!HookBadge.StatusProperty] = new Binding("CodexHookStatus")
                        },
                        new HookBadge
                        {
                            Title = "Claude Code",
                            [!HookBadge.StatusProperty] = new Binding("ClaudeHookStatus")
                        }
                    }
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 9,
                    Children =
                    {
                        CommandButton("CheckHooksCommand", "\uE9D5", "检查 hook"),
                        CommandButton("InstallHooksCommand", "\uE710", "安装 hook", true),
                        CommandButton("UninstallHooksCommand", "\uF16B", "卸载 hook"),
                        CommandButton("CopyHooksCommand", "\uE8C8", "复制 hook 配置")
                    }
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("AgentPathText"),
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = FindBrush("AppTextMutedBrush")
                }
            }
        };
    }

    /// <summary>
    /// Static because it needs no theme brushes; it only lays two summary cards side by side.
    /// </summary>
    private static Control BuildSessionCard()
    {
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 16,
            Children =
            {
                SessionSummary("Codex", "CodexSummary"),
                SessionSummary("Claude Code", "ClaudeSummary")
            }
        };
    }

    /// <summary>
    /// The source prefix becomes the first segment of each path; for example
    /// SessionSummary("Codex", "CodexSummary") binds Total to CodexSummary.Total and Error to
    /// CodexSummary.Error, so the view model needs an object property with those six members.
    /// </summary>
    private static SessionCard SessionSummary(string title, string source)
    {
        return new SessionCard
        {
            Title = title,
            [!SessionCard.TotalProperty] = new Binding($"{source}.Total"),
            [!SessionCard.WorkingProperty] = new Binding($"{source}.Working"),
            [!SessionCard.PermissionProperty] = new Binding($"{source}.Permission"),
            [!SessionCard.AttentionProperty] = new Binding($"{source}.Attention"),
            [!SessionCard.ErrorProperty] = new Binding($"{source}.Error"),
            [!SessionCard.DoneProperty] = new Binding($"{source}.Done")
        };
    }

    private Control BuildDebugCard(NameScope nameScope)
    {
        // SelectedIndex gets no explicit Mode, so the binding uses the property's default mode.
        // The items are added after the binding is set, and only the index, not the item or its
        // Tag, is bound.
        var debugStateComboBox = new ComboBox
        {
            Name = "DebugStateComboBox",
            Width = 124,
            [!ComboBox.SelectedIndexProperty] = new Binding("SelectedDebugStateIndex"),
            FontSize = 14,
            FontWeight = FontWeight.SemiBold
        };
        // The item order must match SelectedDebugStateIndex in the view model: index 0 is "permission",
        // through index 5 "idle". Reordering these lines changes which state an index selects. The
        // Tag holds the state key as a string.
        debugStateComboBox.Items.Add(new ComboBoxItem { Content = "需要授权", Tag = "permission" });
        debugStateComboBox.Items.Add(new ComboBoxItem { Content = "等待处理", Tag = "attention" });
        debugStateComboBox.Items.Add(new ComboBoxItem { Content = "出错", Tag = "blocked" });
        debugStateComboBox.Items.Add(new ComboBoxItem { Content = "运行中", Tag = "working" });
        debugStateComboBox.Items.Add(new ComboBoxItem { Content = "完成", Tag = "done" });
        debugStateComboBox.Items.Add(new ComboBoxItem { Content = "空闲", Tag = "idle" });
        nameScope.Register("DebugStateComboBox", debugStateComboBox);

        // The label, the combo box with its push button and the trailing divider all hide together
        // when IsDebugSimulationVisible is false.
        var simulation = new StackPanel
        {
            Spacing = 8,
            [!Visual.IsVisibleProperty] = new Binding("IsDebugSimulationVisible"),
            Children =
            {
                new TextBlock
                {
                    Text = "状态模拟",
                    FontSize = 13,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = FindBrush("AppTextMutedBrush")
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 12,
                    Children =
                    {
                        debugStateComboBox,
                        CommandButton("DebugPushCommand", "\uE724", "发送状态")
                    }
                },
                new Border
                {
                    Height = 1,
                    Background = FindBrush("AppStrokeSoftBrush"),
                    Margin = new Thickness(0, 8, 0, 6)
                }
            }
        };

        // Clear and refresh sit outside the simulation panel, so they stay visible even when
        // simulation is hidden, and the debug message line is likewise always shown.
        return new StackPanel
        {
            Spacing = 12,
            Children =
            {
                simulation,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    Children =
                    {
                        CommandButton("ClearCommand", "\uE74D", "清空状态"),
                        CommandButton("RefreshCommand", "\uE72C", "刷新状态")
                    }
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("DebugMessage"),
                    FontSize = 14,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = FindBrush("AppTextMutedBrush")
                }
            }
        };
    }

    /// <summary>
    /// Wraps a card's content in a border with the panel-card class under a section-title heading,
    /// indented 10. Their appearance comes from styles that select those class names.
    /// </summary>
    private static StackPanel Section(string title, Control content)
    {
        return new StackPanel
        {
            Spacing = 7,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Children =
            {
                new TextBlock
                {
                    Text = title,
                    Classes = { "section-title" },
                    Margin = new Thickness(10, 0, 0, 0)
                },
                new Border
                {
                    Classes = { "panel-card" },
                    Child = content
                }
            }
        };
    }

    /// <summary>
    /// commandPath is a binding path, resolved against the DataContext like the other bindings
    /// here.
    /// </summary>
    private static Button CommandButton(string commandPath, string glyph, string text, bool primary = false)
    {
        var button = new Button
        {
            [!Button.CommandProperty] = new Binding(commandPath),
            Content = IconLabel(glyph, text, 7, 15)
        };
        // Only the primary class is added here; any other styling, such as the danger class on the
        // disconnect button, is set where that button is built.
        if (primary)
        {
            button.Classes.Add("primary");
        }
        return button;
    }

    /// <summary>
    /// The glyph TextBlock gets the icon class and IconFont at iconSize, while the label keeps the
    /// inherited font. Callers pass 8 and 15 or 16 for the header and pairing buttons, and
    /// CommandButton passes 7 and 15.
    /// </summary>
    private static StackPanel IconLabel(string glyph, string text, double spacing, double iconSize)
    {
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = spacing,
            Children =
            {
                new TextBlock
                {
                    Text = glyph,
                    Classes = { "icon" },
                    FontFamily = IconFont,
                    FontSize = iconSize
                },
                new TextBlock { Text = text }
            }
        };
    }
}
