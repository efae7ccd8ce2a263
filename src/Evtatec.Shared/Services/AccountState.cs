namespace Evtatec.Shared.Services;

/// <summary>The signed-in account tier as the shared interface reflects it. The signed-out state is this shape with no values.</summary>
/// <param name="IsAuthenticated">Whether there is a current session.</param>
/// <param name="Name">The display name, when signed in and one is set.</param>
/// <param name="Email">The address, when signed in.</param>
public sealed record AccountState(bool IsAuthenticated, string? Name, string? Email)
{
    /// <summary>The signed-out state.</summary>
    public static readonly AccountState Anonymous = new(false, null, null);
}
