/*
 * Enumerations for the chosen colour scheme and for the outcome of a supporter-status check.
 */
namespace BrideZo.Core;

/// <summary>Which colour scheme the UI uses.</summary>
public enum AppearanceMode
{
    System,
    Light,
    Dark
}

/// <summary>What checking a user's supporter status came to.</summary>
public enum SupporterCheckResult
{
    Supporter,
    NotSupporter,
    InvalidEmail,
    RateLimited,
    Unavailable
}
