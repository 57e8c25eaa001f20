/*
 * Read-only error screen model: a message plus the retry command supplied by its creator.
 */
using System.Windows.Input;

namespace DorreRel.App.ViewModels;

public sealed partial class ErrorViewModel(string message, ICommand retryCommand) : ScreenViewModel
{
    public string Message { get; } = message;
    public ICommand RetryCommand { get; } = retryCommand;
}
