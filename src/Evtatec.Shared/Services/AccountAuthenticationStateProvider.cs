using System.Security.Claims;
using Microsoft.AspNetCore.Components.Authorization;

namespace Evtatec.Shared.Services;

/// <summary>
/// Reports the saved session to the framework, so every UI that asks "who is this" gets the same answer.
/// Sign-in and sign-out change the answer through <see cref="IAccountService.Changed"/>; nothing else does.
/// </summary>
public sealed class AccountAuthenticationStateProvider : AuthenticationStateProvider, IDisposable
{
    private readonly IAccountService accounts;

    /// <summary>Capture the service and subscribe once; the subscription lives as long as this provider does.</summary>
    public AccountAuthenticationStateProvider(IAccountService accounts)
    {
        this.accounts = accounts;
        // The service holds this handler, so Dispose must unsubscribe or the provider stays
        // reachable after disposal.
        accounts.Changed += Refresh;
    }

    /// <inheritdoc/>
    public override async Task<AuthenticationState> GetAuthenticationStateAsync()
    {
        // The framework override takes no token, so the lookup cannot be cancelled.
        AccountState state = await accounts.GetStateAsync(CancellationToken.None);

        if (!state.IsAuthenticated)
        {
            // No authentication type, so the identity reports IsAuthenticated as false.
            return new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity()));
        }

        var claims = new List<Claim>();
        // A Claim cannot carry a null value, so absent fields are omitted rather than added empty.
        if (state.Name is not null)
        {
            claims.Add(new Claim(ClaimTypes.Name, state.Name));
        }
        if (state.Email is not null)
        {
            claims.Add(new Claim(ClaimTypes.Email, state.Email));
        }

        // A non-empty authentication type is what makes the identity report IsAuthenticated. No role is projected.
        return new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity(claims, "Evtatec")));
    }

    /// <inheritdoc/>
    public void Dispose() => accounts.Changed -= Refresh;

    /// <summary>Tells the framework the answer changed, which is what makes authorized subtrees re-render.</summary>
    private void Refresh() => NotifyAuthenticationStateChanged(GetAuthenticationStateAsync());
}
