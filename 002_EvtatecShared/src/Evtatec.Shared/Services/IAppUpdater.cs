using Evtatec.Core.Contracts;

namespace Evtatec.Shared.Services;

/// <remarks>
/// Host-specific: PWA replacement and a native package are entirely different
/// animals, so the settings flow is shared but the action is not.
/// </remarks>
public interface IAppUpdater
{
    UpdateMode Mode { get; }

    /// <summary>Picks the release that fits this host.</summary>
    AppRelease SelectRelease(VersionResponse versions);

    Task InstallAsync(AppRelease release);
}
