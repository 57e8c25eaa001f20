using System.Windows.Input;

namespace DorreRel.App.ViewModels;

public sealed class ErrorViewModel(string message, ICommand retryCommand) : ScreenViewModel
{
    public string Message { get; } = message;
    public ICommand RetryCommand { get; } = retryCommand;
}
