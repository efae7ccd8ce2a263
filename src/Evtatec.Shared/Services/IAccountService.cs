namespace Evtatec.Shared.Services;

/// <summary>
/// Account state of the current visitor.
/// </summary>
public interface IAccountService
{
    /// <summary>
    /// Raised when the account or the active profile changes (log in, out,
    /// profile switch). Layouts listen so admin state follows automatically
    /// instead of being resolved once per page.
    /// </summary>
    event Action Changed;

    /// <summary>
    /// Fetch again on each Changed rather than caching, since a profile switch changes state
    /// without a page load.
    /// </summary>
    Task<AccountState> GetStateAsync(CancellationToken ct = default);
    Task LoginAsync(string? returnUrl = null);
    Task LogoutAsync();
}
