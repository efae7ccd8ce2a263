using System.Net.Http.Json;
using System.Text.Json;
using Evtatec.Core.Contracts;

namespace Evtatec.Shared.Services;

/// <summary>Reads the available releases from <c>api/version</c>.</summary>
public sealed class ReleaseClient
{
    // The shared wire settings.
    static readonly JsonSerializerOptions Json = EvtatecJson.CreateOptions();

    /// <summary>
    /// The host supplies this client, and this class never creates or disposes it.
    /// </summary>
    private HttpClient client;

    /// <summary>Takes the host's client.</summary>
    public ReleaseClient(HttpClient http) => client = http;

    /// <summary>What each channel and the web revision currently offer.</summary>
    /// <exception cref="JsonException">The response had no body.</exception>
    /// <exception cref="HttpRequestException">The request failed, so there is nothing to check against yet.</exception>
    /// <exception cref="TaskCanceledException">The request timed out.</exception>
    public async Task<VersionResponse> GetVersionsAsync(CancellationToken ct = default) =>
        await client.GetFromJsonAsync<VersionResponse>("api/version", Json, ct)
        ?? throw new JsonException("Empty version response.");
}
