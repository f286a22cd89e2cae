/*
 * Container control whose code-behind only loads its markup.
 */
using Avalonia.Controls;

namespace VibeLink.Windows;

public partial class PanelCard : UserControl
{
    public PanelCard()
    {
        InitializeComponent();
    }
}
