using System.Text.Json;
using Evtatec.Core.Contracts;
using Evtatec.Shared.Diagnostics;

namespace Evtatec.Services;

/// <summary>Stores the reports to be sent later in the local file system.</summary>
public sealed class FileErrorReportStore : IErrorReportStore
{
    private static readonly JsonSerializerOptions Json = EvtatecJson.CreateOptions();

    /// <summary>
    /// Fixed location, so each Save replaces whatever reports were stored before rather than
    /// appending.
    /// </summary>
    private static string FilePath => Path.Combine(FileSystem.AppDataDirectory, "pending-error-reports.json");

    /// <summary>Save reports that could not be delivered.</summary>
    /// <param name="entries">Unsent reports.</param>
    public void Save(IReadOnlyList<ClientLogEntry> entries) => File.WriteAllText(FilePath, JsonSerializer.Serialize(entries, Json));

    /// <summary>Read and remove the saved reports.</summary>
    /// <returns>Unsent reports.</returns>
    public IReadOnlyList<ClientLogEntry> TakeAll()
    {
        string path = FilePath;
        if (!File.Exists(path))
        {
            return Array.Empty<ClientLogEntry>();
        }

        try
        {
            // A file containing the JSON literal null deserializes to null and is returned as an
            // empty list.
            return JsonSerializer.Deserialize<List<ClientLogEntry>>(File.ReadAllText(path), Json) ?? new();
        }
        catch (JsonException)
        {
            return Array.Empty<ClientLogEntry>();
        }
        finally
        {
            // Runs on success and on unreadable JSON alike, so a corrupt file is dropped instead
            // of failing every later read.
            File.Delete(path);
        }
    }
}
