namespace Evtatec.Shared.Services;

/// <summary>
/// Which head the running code is installed under. Shared code asks the mode and never names a head: the
/// account surfaces appear only where they have something to do.
/// </summary>
/// <param name="UsesAccount">True under the account head.</param>
public sealed record AppMode(bool UsesAccount)
{
    /// <summary>The account head.</summary>
    public static readonly AppMode Account = new(true);

    /// <summary>The device head, without an account.</summary>
    public static readonly AppMode Device = new(false);
}
