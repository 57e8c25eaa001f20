/*
 * Collects a password for PasswordEntryViewModel. PasswordBox can't bind, so its text is read in
 * code and passed as the parameter of SubmitCommand on a button click or Enter. A prefilled
 * password is copied in when the DataContext changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DorreRel.App.ViewModels;

namespace DorreRel.App.Views;

/// <summary>
/// Code-behind hands the PasswordBox's text to the view model's submit
/// command, since PasswordBox can't bind its Password.
/// </summary>
public partial class PasswordEntryView : UserControl
{
    public PasswordEntryView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Loaded += (_, _) => Password.Focus();
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Only a non-empty prefill is copied, so a null or empty one leaves the box as it is.
        if (DataContext is PasswordEntryViewModel { PrefillPassword.Length: > 0 } viewModel)
        {
            Password.Password = viewModel.PrefillPassword;
        }
    }

    private void OnSubmitClick(object sender, RoutedEventArgs e) => Submit();

    private void OnPasswordKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            Submit();
            e.Handled = true;
        }
    }

    private void Submit()
    {
        // CanExecute gets the same string, so the command's own rule decides whether an empty
        // password can be submitted.
        if (DataContext is PasswordEntryViewModel viewModel && viewModel.SubmitCommand.CanExecute(Password.Password))
        {
            viewModel.SubmitCommand.Execute(Password.Password);
        }
    }
}
