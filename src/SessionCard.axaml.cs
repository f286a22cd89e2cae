/*
 * A user control that shows a title, a total and five status counts, each held as a string styled
 * property. The constructor loads the markup and copies the current values into the named text and
 * metric elements once. It then listens for changes to any of the seven properties and recopies
 * all of them, so values set by bindings or setters later still reach the display.
 */
using Avalonia;
using Avalonia.Controls;

namespace VibeLink.Windows;

public partial class SessionCard : UserControl
{
    public static readonly StyledProperty<string> TitleProperty = AvaloniaProperty.Register<SessionCard, string>(nameof(Title), "");
    /// <summary>
    /// The title defaults to empty and every count defaults to "0", so an unset card shows zero in
    /// each slot.
    /// </summary>
    public static readonly StyledProperty<string> TotalProperty = AvaloniaProperty.Register<SessionCard, string>(nameof(Total), "0");
    public static readonly StyledProperty<string> WorkingProperty = AvaloniaProperty.Register<SessionCard, string>(nameof(Working), "0");
    public static readonly StyledProperty<string> PermissionProperty = AvaloniaProperty.Register<SessionCard, string>(nameof(Permission), "0");
    public static readonly StyledProperty<string> AttentionProperty = AvaloniaProperty.Register<SessionCard, string>(nameof(Attention), "0");
    public static readonly StyledProperty<string> ErrorProperty = AvaloniaProperty.Register<SessionCard, string>(nameof(Error), "0");
    public static readonly StyledProperty<string> DoneProperty = AvaloniaProperty.Register<SessionCard, string>(nameof(Done), "0");

    public SessionCard()
    {
        InitializeComponent();
        // PropertyChanged only reports later changes, so without this first copy the named
        // elements would keep their markup contents until some property was set.
        UpdateText();
        // A change to any one of the seven properties rewrites all seven targets, and changes to
        // any other property are ignored.
        PropertyChanged += (_, e) =>
        {
            if (e.Property == TitleProperty ||
                e.Property == TotalProperty || e.Property == WorkingProperty ||
                e.Property == PermissionProperty || e.Property == AttentionProperty ||
                e.Property == ErrorProperty || e.Property == DoneProperty)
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

    public string Total
    {
        get => GetValue(TotalProperty);
        set => SetValue(TotalProperty, value);
    }

    public string Working
    {
        get => GetValue(WorkingProperty);
        set => SetValue(WorkingProperty, value);
    }

    public string Permission
    {
        get => GetValue(PermissionProperty);
        set => SetValue(PermissionProperty, value);
    }

    public string Attention
    {
        get => GetValue(AttentionProperty);
        set => SetValue(AttentionProperty, value);
    }

    public string Error
    {
        get => GetValue(ErrorProperty);
        set => SetValue(ErrorProperty, value);
    }

    public string Done
    {
        get => GetValue(DoneProperty);
        set => SetValue(DoneProperty, value);
    }

    /// <summary>
    /// This runs only after InitializeComponent, because it writes to elements loaded from the
    /// markup; values are passed through as strings with no parsing.
    /// </summary>
    private void UpdateText()
    {
        TitleText.Text = Title;
        TotalText.Text = Total;
        WorkingMetric.Value = Working;
        PermissionMetric.Value = Permission;
        AttentionMetric.Value = Attention;
        ErrorMetric.Value = Error;
        DoneMetric.Value = Done;
    }
}
