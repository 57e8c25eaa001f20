/*
 * Onboarding state for wired-reset instructions, with an attempt count that starts at zero.
 */
namespace DorreRel.Core.Connection;

public sealed record WiredResetInstructionsState(int AttemptCount = 0, string? Message = null)
    : OnboardingState;
