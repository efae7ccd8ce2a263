namespace Evtatec.Core.Models;

/// <summary>The account service's answer to "who am I": the signed-in state, name and address.</summary>
public sealed record MeResponse(bool IsAuthenticated, string? Name, string? Email);

/// <summary>The account service's answer to a sign-out.</summary>
public sealed record LogoutResponse;
