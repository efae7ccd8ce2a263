/*
 * Records that give one release, with optional download link and size, for each of the web,
 * Android and Windows apps.
 */
namespace Evtatec.Core.Contracts;

public sealed record VersionResponse(AppRelease Web, AppRelease Android, AppRelease Windows);

public sealed record AppRelease(
    string Version,
    int Build,
    string? DownloadUrl = null,
    long? Size = null);
