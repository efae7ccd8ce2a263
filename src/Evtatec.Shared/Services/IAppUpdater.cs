using Evtatec.Core.Contracts;

namespace Evtatec.Shared.Services;

/// <summary>How a host installs an update.</summary>
public enum UpdateMode
{
    /// <summary>The user starts the downloaded installer.</summary>
    Manual,
}

/// <remarks>
/// Host-specific: PWA replacement and a native package are entirely different
/// animals, so the settings flow is shared but the action is not.
/// </remarks>
public interface IAppUpdater
{
    /// <summary>
    /// UpdateMonitor passes this through unchanged as its Mode. Manual is the only value.
    /// </summary>
    UpdateMode Mode { get; }

    /// <summary>Picks the release that fits this host.</summary>
    AppRelease? SelectRelease(VersionResponse versions);

    /// <summary>
    /// UpdateMonitor calls this only with the release it currently offers.
    /// </summary>
    Task InstallAsync(AppRelease release);
}
