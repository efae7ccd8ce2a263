using Evtatec.Shared.Services;

namespace Evtatec.Services;

/// <summary>Maui file saver: materializes the content in the cache directory and shares it.</summary>
public sealed class ShareFileSaver : IFileSaver
{
    /// <summary>Save a file.</summary>
    public async Task SaveAsync(string fileName, string contentType, string content)
    {
        // A file with the same name in the cache is overwritten.
        string path = Path.Combine(FileSystem.CacheDirectory, fileName);
        await File.WriteAllTextAsync(path, content);
        // Sharing starts only after the write finishes, because the target reads the file from
        // this path.
        await Share.Default.RequestAsync(new ShareFileRequest(fileName, new ShareFile(path, contentType)));
    }
}
