/*
 * Shows a label and a value beside a coloured dot. It renders once with the defaults (empty label,
 * value "0") and again whenever either styled property changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace VibeLink.Windows;

public partial class MetricRow : UserControl
{
    public static readonly StyledProperty<string> LabelProperty =
        AvaloniaProperty.Register<MetricRow, string>(nameof(Label), "");

    public static readonly StyledProperty<string> ValueProperty =
        AvaloniaProperty.Register<MetricRow, string>(nameof(Value), "0");

    public MetricRow()
    {
        InitializeComponent();
        UpdateText();
        PropertyChanged += (_, e) =>
        {
            if (e.Property == LabelProperty || e.Property == ValueProperty)
            {
                UpdateText();
            }
        };
    }

    public string Label
    {
        get => GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public string Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    private void UpdateText()
    {
        LabelText.Text = Label;
        ValueText.Text = Value;
        // A value of exactly "0" always gets the same dot brush, whatever the label. Otherwise the
        // label picks the brush, and unknown labels fall back to a default. For example, label 完成
        // with value "3" gets the 完成 brush, but with value "0" it gets the zero brush.
        Dot.Fill = Value == "0"
            ? SolidColorBrush.Parse("#5A5A5A")
            : Label switch
            {
                "运行中" => SolidColorBrush.Parse("#0A84FF"),
                "等待授权" => SolidColorBrush.Parse("#FF453A"),
                "等待处理" => SolidColorBrush.Parse("#FF9F0A"),
                "出错" => SolidColorBrush.Parse("#FF453A"),
                "完成" => SolidColorBrush.Parse("#30D158"),
                _ => SolidColorBrush.Parse("#565656")
            };
    }
}
