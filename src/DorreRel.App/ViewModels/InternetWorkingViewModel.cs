using System.Windows.Input;

namespace DorreRel.App.ViewModels;

/// <summary>
/// Single screen with a live status line for the internet setup steps.
/// </summary>
public sealed class InternetWorkingViewModel(string status, string detail, ICommand cancelCommand) : ScreenViewModel
{
    public string Headline => "Setting up internet";
    /// <summary>
    /// Status and Detail are fixed at construction, so a new status line needs a new instance.
    /// </summary>
    public string Status { get; } = status;
    public string Detail { get; } = detail;
    public bool HasDetail => !string.IsNullOrWhiteSpace(Detail);
    public ICommand CancelCommand { get; } = cancelCommand;
}
