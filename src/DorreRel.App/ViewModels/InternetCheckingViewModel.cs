/*
 * Read-only progress screen for the internet check: a fixed headline, the status text, a detail
 * line hidden when blank, and a cancel command.
 */
using System.Windows.Input;

namespace DorreRel.App.ViewModels;

public sealed class InternetCheckingViewModel(string status, string detail, ICommand cancelCommand) : ScreenViewModel
{
    public string Headline => "Getting internet ready";
    public string Status { get; } = status;
    public string Detail { get; } = detail;
    public bool HasDetail => !string.IsNullOrWhiteSpace(Detail);
    public ICommand CancelCommand { get; } = cancelCommand;
}
