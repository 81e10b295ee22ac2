namespace Quaretia.Shared.Authentication;

/// <summary>
/// Describes whether an account can actually be used for authenticated work.
/// </summary>
public enum TokenCheckState
{
    /// <summary>
    /// First member is zero, so default values read as Unavailable.
    /// </summary>
    Unavailable,
    Valid,
    Rejected
}
