/*
 * Onboarding states for the internet step: both sealed records pass their method and base URL to
 * one abstract base, so callers can match either through InternetStateBase.
 */
using DorreRel.Core.Models;

namespace DorreRel.Core.Connection;

public abstract record InternetStateBase(ConnectionMethod Method, string BaseUrl)
    : OnboardingState;

public sealed record InternetCheckingState(
    ConnectionMethod Method,
    string BaseUrl,
    string Status,
    string? Detail = null)
    : InternetStateBase(Method, BaseUrl);

public sealed record InternetChooseMethodState(
    ConnectionMethod Method,
    string BaseUrl,
    string IcsSourceLabel,
    string? IcsTargetLabel = null)
    : InternetStateBase(Method, BaseUrl);
