/*
 * Read-only screen model holding the disconnect message and the reconnect and quit commands its
 * creator supplies.
 */
using System.Windows.Input;

namespace DorreRel.App.ViewModels;

public sealed partial class DisconnectedViewModel(string message, ICommand reconnectCommand, ICommand quitCommand) : ScreenViewModel
{
    public string Message { get; } = message;
    public ICommand ReconnectCommand { get; } = reconnectCommand;
    public ICommand QuitCommand { get; } = quitCommand;
}
