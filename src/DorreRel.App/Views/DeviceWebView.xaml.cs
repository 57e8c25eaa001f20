/*
 * Shows the device's web UI in WebView2, set up on the first Loaded event, and then follows
 * changes to Url and refresh requests from the view model. OnLoaded creates the environment,
 * attaches the certificate handler, and swaps the fallback panel for the web view. Until
 * _initialized is set, Url changes are ignored and any Navigate call shows the fallback instead.
 * Every failure path ends in ShowFallback, which hides the web view and shows the current Url with
 * a message.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using DorreRel.App.ViewModels;
using Microsoft.Web.WebView2.Core;

namespace DorreRel.App.Views;

/// <summary>
/// Embedded WebView2 that navigates to <see cref="Url"/>. If the runtime is
/// missing or initialisation fails, a fallback panel shows the URL so the
/// user can open it in a browser instead.
/// </summary>
public partial class DeviceWebView : UserControl
{
    /// <summary>
    /// A Url change that arrives before initialisation is not navigated at once; OnLoaded calls
    /// Navigate after setup, so the latest value is still used.
    /// </summary>
    public static readonly DependencyProperty UrlProperty =
        DependencyProperty.Register(nameof(Url), typeof(string), typeof(DeviceWebView),
            new PropertyMetadata(null, OnUrlChanged));

    /// <summary>
    /// Set only after EnsureCoreWebView2Async succeeds and the certificate handler is attached. It
    /// also stops a repeated Loaded event from creating a second environment.
    /// </summary>
    private bool _initialized;

    public DeviceWebView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        DataContextChanged += OnDataContextChanged;
    }

    public string? Url
    {
        get => (string?)GetValue(UrlProperty);
        set => SetValue(UrlProperty, value);
    }

    private static void OnUrlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is DeviceWebView view && view._initialized)
        {
            view.Navigate();
        }
    }

    /// <summary>
    /// Moves the RefreshRequested handler from the old ConnectedViewModel to the new one, so only
    /// the current view model can trigger Reload and the old one no longer holds a reference to
    /// this control.
    /// </summary>
    private void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is ConnectedViewModel oldVm)
        {
            oldVm.RefreshRequested -= Reload;
        }

        if (e.NewValue is ConnectedViewModel newVm)
        {
            newVm.RefreshRequested += Reload;
        }
    }

    public void Reload()
    {
        // If an in-place reload throws, the page is navigated to Url again. Before initialisation,
        // Navigate shows the fallback, or does nothing when Url is blank.
        if (_initialized && Web.CoreWebView2 is not null)
        {
            try { Web.CoreWebView2.Reload(); }
            catch { Navigate(); }
        }
        else
        {
            Navigate();
        }
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_initialized)
        {
            return;
        }

        try
        {
            // User-data folder keeps the WebView2 cache out of Program Files.
            var dataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DorreRel",
                "WebView2");
            // ConfigureAwait(true) resumes on the UI thread, which the later calls on Web and the
            // fallback elements need.
            var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: dataFolder)
                .ConfigureAwait(true);
            await Web.EnsureCoreWebView2Async(environment).ConfigureAwait(true);

            // The device serves HTTPS with its own self-signed cert; the
            // handler below decides per request by comparing against Url.
            Web.CoreWebView2.ServerCertificateErrorDetected += OnCertificateErrorDetected;

            _initialized = true;
            Web.Visibility = Visibility.Visible;
            Fallback.Visibility = Visibility.Collapsed;
            Navigate();
        }
        catch (Exception ex)
        {
            ShowFallback(
                "The device UI could not be embedded. Open the address below in a browser instead.\n\n"
                + $"({ex.GetType().Name})");
        }
    }

    private void OnCertificateErrorDetected(object? sender, CoreWebView2ServerCertificateErrorDetectedEventArgs e)
    {
        // Accept only the device itself (host + port); everything else is
        // cancelled.
        bool sameDevice = Uri.TryCreate(e.RequestUri, UriKind.Absolute, out var requestUri)
            && Uri.TryCreate(Url, UriKind.Absolute, out var deviceUri)
            && string.Equals(requestUri.Host, deviceUri.Host, StringComparison.OrdinalIgnoreCase)
            && requestUri.Port == deviceUri.Port;

        e.Action = sameDevice
            ? CoreWebView2ServerCertificateErrorAction.AlwaysAllow
            : CoreWebView2ServerCertificateErrorAction.Cancel;
    }

    private void Navigate()
    {
        var target = Url;
        // A blank Url leaves the current view as it is and shows no fallback.
        if (string.IsNullOrWhiteSpace(target))
        {
            return;
        }

        if (_initialized && Web.CoreWebView2 is not null)
        {
            try { Web.CoreWebView2.Navigate(target); }
            catch { ShowFallback("The device UI could not be loaded. Open the address below in a browser instead."); }
        }
        else
        {
            ShowFallback("The device UI could not be loaded. Open the address below in a browser instead.");
        }
    }

    private void ShowFallback(string message)
    {
        Web.Visibility = Visibility.Collapsed;
        Fallback.Visibility = Visibility.Visible;
        // Falls back to an empty string so a null Url shows an empty field.
        FallbackUrl.Text = Url ?? string.Empty;
        FallbackMessage.Text = message;
    }
}
