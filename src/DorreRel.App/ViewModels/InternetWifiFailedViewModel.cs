/*
 * Read-only failure screen for a Wi-Fi internet attempt; the supplied reason becomes the body
 * text, with retry and cancel commands from the creator.
 */
using System.Windows.Input;

namespace DorreRel.App.ViewModels;

/// <summary>Wi-Fi-internet attempt failed; offer retry or cancel.</summary>
public sealed class InternetWifiFailedViewModel(string ssid, string reason, ICommand retryCommand, ICommand cancelCommand) : ScreenViewModel
{
    public string Ssid { get; } = ssid;
    public string Headline => "Internet isn't working yet";
    public string Body { get; } = reason;
    public ICommand RetryCommand { get; } = retryCommand;
    public ICommand CancelCommand { get; } = cancelCommand;
}
