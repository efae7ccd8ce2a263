namespace Evtatec.Shared.Diagnostics;

/// <summary>Fixed for the whole run, so it is described only once.</summary>
public sealed record ClientDescription(string Platform, string? OsVersion = null, string? Device = null);
