/*
 * Onboarding state for an established connection, which needs a method and base URL; its internet
 * fields default to false or null.
 */
using DorreRel.Core.Models;

namespace DorreRel.Core.Connection;

public sealed record ConnectedState(
    ConnectionMethod Method,
    string BaseUrl,
    bool DeviceHasInternet = false,
    InternetProvisionMethod? ActiveInternet = null,
    Fl5DeviceNetwork? DeviceNetwork = null)
    : OnboardingState;
