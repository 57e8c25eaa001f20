/*
 * Collects an SSID and password for InternetWifiEntryViewModel and submits them as an (ssid,
 * password) tuple through SubmitCommand, from the button or Enter in a field. Non-empty prefill
 * values are copied in when the DataContext changes. On load, focus goes to whichever field still
 * needs input.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DorreRel.App.ViewModels;

namespace DorreRel.App.Views;

public partial class WifiCredentialsView : UserControl
{
    public WifiCredentialsView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Loaded += (_, _) =>
        {
            // An empty SSID gets focus first. With an SSID present, the password box gets focus
            // only if it is visible.
            if (string.IsNullOrEmpty(Ssid.Text))
            {
                Ssid.Focus();
            }
            else if (Password.IsVisible)
            {
                Password.Focus();
            }
        };
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (DataContext is InternetWifiEntryViewModel viewModel)
        {
            // Empty prefills are skipped, so typed text is never replaced with a blank.
            if (!string.IsNullOrEmpty(viewModel.PrefillSsid))
            {
                Ssid.Text = viewModel.PrefillSsid;
            }

            if (!string.IsNullOrEmpty(viewModel.PrefillPassword))
            {
                Password.Password = viewModel.PrefillPassword;
            }
        }
    }

    private void OnSubmitClick(object sender, RoutedEventArgs e) => Submit();

    private void OnFieldKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            Submit();
            e.Handled = true;
        }
    }

    private void Submit()
    {
        if (DataContext is InternetWifiEntryViewModel viewModel)
        {
            // For an unsecured network, the password is sent empty whatever the box holds. For
            // example, Secured false with "abc" typed gives (ssid, "").
            var credentials = (ssid: Ssid.Text, password: viewModel.Secured ? Password.Password : string.Empty);
            if (viewModel.SubmitCommand.CanExecute(credentials))
            {
                viewModel.SubmitCommand.Execute(credentials);
            }
        }
    }
}
