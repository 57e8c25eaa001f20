/*
 * Read-only screen model for joining the device's own Wi-Fi access point, holding status, optional
 * hint and detail lines shown only when not blank, and retry and cancel commands.
 */
using System.Windows.Input;

namespace DorreRel.App.ViewModels;

public sealed partial class WifiJoinViewModel(string status, string ssid, bool manualFallbackAvailable, bool showPressAndHold, ICommand retryCommand, ICommand cancelCommand, string? statusHint = null, string? detail = null) : ScreenViewModel
{
    public string Status { get; } = status;
    public string? Detail { get; } = detail;
    public bool HasDetail => !string.IsNullOrWhiteSpace(Detail);
    public string Ssid { get; } = ssid;
    public bool ManualFallbackAvailable { get; } = manualFallbackAvailable;
    public string? StatusHint { get; } = statusHint;
    public bool HasStatusHint => !string.IsNullOrWhiteSpace(StatusHint);
    public bool ShowPressAndHold { get; } = showPressAndHold;
    /// <summary>
    /// When ShowPressAndHold is set the headline becomes the button prompt that goes with
    /// Instruction; otherwise it reads as the connecting state.
    /// </summary>
    public string Headline => ShowPressAndHold ? "Press and Hold" : "Connecting to Ralvalin5 Wi-Fi";
    public string Instruction => "Press and hold the Wi-Fi Enable button on the Ralvalin5 until the STATUS LED blinks twice (~5s).";
    public ICommand RetryCommand { get; } = retryCommand;
    public ICommand CancelCommand { get; } = cancelCommand;
}
