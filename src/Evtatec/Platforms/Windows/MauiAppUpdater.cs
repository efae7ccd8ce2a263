using Evtatec.Core.Contracts;
using Evtatec.Shared.Services;

namespace Evtatec.Services;

/// <summary>Updates the Windows application.</summary>
public sealed class MauiAppUpdater : IAppUpdater
{
    /// <summary>
    /// Installers can be large; the default HttpClient timeout of 100 seconds would cut off slow
    /// downloads.
    /// </summary>
    private readonly HttpClient downloads = new() { Timeout = TimeSpan.FromMinutes(15) };

    /// <summary>Update mode of the Windows application.</summary>
    public UpdateMode Mode => UpdateMode.Manual;

    /// <summary>Select the Windows artifact.</summary>
    /// <param name="versions">Versions for each platform.</param>
    /// <returns>Windows application.</returns>
    public AppRelease? SelectRelease(VersionResponse versions) => versions.Windows;

    /// <summary>Download the installer and launch it.</summary>
    /// <param name="release">Artifact to install.</param>
    public async Task InstallAsync(AppRelease release)
    {
        Uri address = new(release.DownloadUrl);
        string? fileName = Path.GetFileName(address.LocalPath);
        string updatesDirectory = Path.Combine(Path.GetTempPath(), "EvtatecUpdate");
        _ = Directory.CreateDirectory(updatesDirectory);
        // Falls back when the URL path has no file name, e.g. version 1.2.3 gives
        // "Evtatec-1.2.3.msix". An earlier download with the same name is overwritten.
        string destination = Path.Combine(updatesDirectory, string.IsNullOrWhiteSpace(fileName) ? $"Evtatec-{release.Version}.msix" : fileName);

        // The block disposes the file before launching, so the installer is complete and unlocked
        // when opened.
        await using (Stream stream = await this.downloads.GetStreamAsync(address))
        {
            await using FileStream file = File.Create(destination);
            await stream.CopyToAsync(file);
        }

        _ = await Launcher.Default.OpenAsync(new OpenFileRequest(Path.GetFileName(destination), new ReadOnlyFile(destination)));
    }
}
