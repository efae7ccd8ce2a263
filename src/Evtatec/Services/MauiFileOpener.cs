using Evtatec.Shared.Services;

namespace Evtatec.Services;

/// <summary>Maui file picker implementation for JSON imports.</summary>
public sealed class MauiFileOpener : IFileOpener
{
    // The cap prevents an accidentally selected large file from loading completely.
    private const long MaxSize = 10 * 1024 * 1024;
    /// <summary>
    /// Android also accepts generic text and binary types, so JSON files reported under those types
    /// can still be picked.
    /// </summary>
    private static readonly FilePickerFileType JsonFiles = new(new Dictionary<DevicePlatform, IEnumerable<string>>
    {
        [DevicePlatform.Android] = new[] { "application/json", "text/plain", "application/octet-stream" },
        [DevicePlatform.iOS] = new[] { "public.json", "public.text" },
        [DevicePlatform.WinUI] = new[] { ".json" },
    });

    /// <summary>Select a text file and open its contents.</summary>
    public async Task<string?> PickTextAsync()
    {
        FileResult? result = await FilePicker.Default.PickAsync(new PickOptions { FileTypes = JsonFiles });
        // Null means the user cancelled the picker.
        if (result == null)
        {
            return null;
        }

        await using Stream stream = await result.OpenReadAsync();
        // Streams that cannot seek have no known length and are read without the size cap.
        if (stream.CanSeek && stream.Length > MaxSize)
        {
            throw new IOException("The file is too large for an export.");
        }

        using StreamReader reader = new(stream);
        return await reader.ReadToEndAsync();
    }
}
