/*
 * Read-only result screen for a working internet route; its headline, stop button and stop label
 * all derive from how the internet was provided.
 */
using System.Windows.Input;
using DorreRel.Core.Models;

namespace DorreRel.App.ViewModels;

public sealed partial class InternetActiveViewModel(InternetProvisionMethod provided, string summary, ICommand stopCommand, ICommand backCommand) : ScreenViewModel
{
    public InternetProvisionMethod Provided { get; } = provided;
    public string Summary { get; } = summary;
    public string Headline => Provided != InternetProvisionMethod.AlreadyOnline ? "Internet is active" : "The Ralvalin5 is online";
    /// <summary>
    /// AlreadyOnline means there is nothing to stop; Ics gets the sharing label, every other method
    /// the network label.
    /// </summary>
    public bool CanStop => Provided != InternetProvisionMethod.AlreadyOnline;
    public string StopLabel => Provided == InternetProvisionMethod.Ics ? "Stop sharing internet" : "Stop using this network";
    public ICommand StopCommand { get; } = stopCommand;
    public ICommand BackCommand { get; } = backCommand;
}
