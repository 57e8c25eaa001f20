using System.Windows;

namespace DorreRel.App;

/// <summary>
/// Application window: title bar + a content host bound to the main view
/// model's active screen.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Builds the XAML tree, so named elements exist only after this call.
        InitializeComponent();
    }
}
