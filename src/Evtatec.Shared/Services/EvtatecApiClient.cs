/*
 * Wraps each service endpoint in a typed method that forwards to one of a few shared helpers.
 * Relative paths resolve against the supplied client's base address, and request bodies are
 * serialized with the shared JSON options. Every response first goes through EnsureSuccess, which
 * turns a non-success status into an ApiException carrying the error body's code, trace id and
 * field messages; otherwise the body is read into the expected type. ExportAccountAsync alone
 * reads raw text through GetStringAsync, so its failures surface as HttpClient's own exceptions
 * rather than ApiException.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Evtatec.Core.Contracts;
using Evtatec.Core.Models;

namespace Evtatec.Shared.Services;

/// <summary>The same-origin Evtatec service, behind the store interfaces the counting-down list reads.</summary>
public sealed class EvtatecApiClient : IEventStore, IProfileStore
{
    /// <summary>
    /// Used both to write request bodies and to read responses, so the two directions agree on the
    /// wire format.
    /// </summary>
    private static readonly JsonSerializerOptions Json = EvtatecJson.CreateOptions();

    /// <summary>
    /// Never disposed here; this class only borrows it.
    /// </summary>
    private readonly HttpClient client;

    /// <summary>Takes the <c>HttpClient</c> the host supplies.</summary>
    public EvtatecApiClient(HttpClient http) => client = http;

    /// <summary>Whether the caller is signed in, and who.</summary>
    public Task<MeResponse> GetMeAsync(CancellationToken ct = default) =>
        Get<MeResponse>("api/auth/me", ct);

    /// <summary>Signs the caller out.</summary>
    public Task<LogoutResponse> LogoutAsync(CancellationToken ct = default) =>
        Send<LogoutResponse>(HttpMethod.Post, "api/auth/logout", null, ct);

    /// <summary>All of the caller's events.</summary>
    public Task<IReadOnlyList<EventResponse>> GetEventsAsync(CancellationToken ct = default) =>
        Get<IReadOnlyList<EventResponse>>("api/v1/events", ct);

    /// <summary>One event.</summary>
    public Task<EventResponse> GetEventAsync(Guid id, CancellationToken ct = default) =>
        Get<EventResponse>($"api/v1/events/{id}", ct);

    /// <summary>Creates an event.</summary>
    public Task<EventResponse> CreateEventAsync(EventRequest request, CancellationToken ct = default) =>
        Send<EventResponse>(HttpMethod.Post, "api/v1/events", request, ct);

    /// <summary>Replaces an event.</summary>
    public Task<EventResponse> UpdateEventAsync(Guid id, EventRequest request, CancellationToken ct = default) =>
        Send<EventResponse>(HttpMethod.Put, $"api/v1/events/{id}", request, ct);

    /// <summary>Deletes an event.</summary>
    public Task DeleteEventAsync(Guid id, CancellationToken ct = default) =>
        Send(HttpMethod.Delete, $"api/v1/events/{id}", null, ct);

    /// <summary>Adds an alert to an event.</summary>
    public Task<AlertResponse> CreateAlertAsync(Guid eventId, AlertRequest request, CancellationToken ct = default) =>
        Send<AlertResponse>(HttpMethod.Post, $"api/v1/events/{eventId}/alerts", request, ct);

    /// <summary>Removes an alert from an event.</summary>
    public Task DeleteAlertAsync(Guid eventId, Guid alertId, CancellationToken ct = default) =>
        Send(HttpMethod.Delete, $"api/v1/events/{eventId}/alerts/{alertId}", null, ct);

    /// <summary>The caller's profile.</summary>
    public Task<ProfileResponse> GetProfileAsync(CancellationToken ct = default) =>
        Get<ProfileResponse>("api/v1/profile", ct);

    /// <summary>Replaces the caller's profile.</summary>
    public Task<ProfileResponse> UpdateProfileAsync(ProfileRequest request, CancellationToken ct = default) =>
        Send<ProfileResponse>(HttpMethod.Put, "api/v1/profile", request, ct);

    /// <summary>The caller's registered devices.</summary>
    public Task<IReadOnlyList<DeviceResponse>> GetDevicesAsync(CancellationToken ct = default) =>
        Get<IReadOnlyList<DeviceResponse>>("api/v1/devices", ct);

    /// <summary>Registers a device for push.</summary>
    public Task<DeviceResponse> RegisterDeviceAsync(DeviceRequest request, CancellationToken ct = default) =>
        Send<DeviceResponse>(HttpMethod.Post, "api/v1/devices", request, ct);

    /// <summary>Removes a device.</summary>
    public Task DeleteDeviceAsync(Guid id, CancellationToken ct = default) =>
        Send(HttpMethod.Delete, $"api/v1/devices/{id}", null, ct);

    /// <summary>Sends a test push to the caller's devices.</summary>
    public Task<TestPushResponse> SendTestPushAsync(CancellationToken ct = default) =>
        Send<TestPushResponse>(HttpMethod.Post, "api/v1/devices/test", null, ct);

    /// <summary>The push settings the client needs to subscribe.</summary>
    public Task<PushConfigResponse> GetPushConfigAsync(CancellationToken ct = default) =>
        Get<PushConfigResponse>("api/v1/push/config", ct);

    /// <summary>The caller's account data, as the raw export text.</summary>
    public Task<string> ExportAccountAsync(CancellationToken ct = default) =>
        client.GetStringAsync("api/v1/account/export", ct);

    /// <summary>Imports account data.</summary>
    public Task<ImportResponse> ImportAsync(ImportRequest request, CancellationToken ct = default) =>
        Send<ImportResponse>(HttpMethod.Post, "api/v1/account/import", request, ct);

    /// <summary>Deletes the caller's account.</summary>
    public Task DeleteAccountAsync(CancellationToken ct = default) =>
        Send(HttpMethod.Delete, "api/v1/account", null, ct);

    private async Task<T> Get<T>(string url, CancellationToken ct)
    {
        // The using releases the response only after Read has finished with the body, so Read must
        // be awaited inside it.
        using var response = await client.GetAsync(url, ct);
        return await Read<T>(response, ct);
    }

    private async Task<T> Send<T>(HttpMethod method, string url, object? body, CancellationToken ct)
    {
        // A fresh message is built for each call, because an HttpRequestMessage cannot be sent
        // twice.
        using var response = await client.SendAsync(CreateRequest(method, url, body), ct);
        return await Read<T>(response, ct);
    }

    private async Task Send(HttpMethod method, string url, object? body, CancellationToken ct)
    {
        // Used where the endpoint returns nothing worth reading: only the status is checked, and
        // any success body is ignored.
        using var response = await client.SendAsync(CreateRequest(method, url, body), ct);
        await EnsureSuccess(response, ct);
    }

    /// <summary>
    /// With a null body no content is attached, as for logout and the deletes. GetType serializes
    /// the runtime type, so a derived request keeps its extra properties rather than being cut down
    /// to the declared object.
    /// </summary>
    private static HttpRequestMessage CreateRequest(HttpMethod method, string url, object? body) =>
        new(method, url)
        {
            Content = body is null ? null : JsonContent.Create(body, body.GetType(), options: Json),
        };

    private static async Task<T> Read<T>(HttpResponseMessage response, CancellationToken ct)
    {
        // Checking first keeps an error body from being deserialized as T.
        await EnsureSuccess(response, ct);
        // A body that is the JSON literal null yields null here; the ! only silences the nullable
        // warning.
        return (await response.Content.ReadFromJsonAsync<T>(Json, ct))!;
    }

    // Turns a failed response into an ApiException, with whatever the JSON error body says.
    private static async Task EnsureSuccess(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        string? code = null;
        string? traceId = null;
        var errors = new Dictionary<string, string[]>();

        // Contains matches any JSON media type, so "application/problem+json" is parsed too.
        // Non-JSON errors give an ApiException with a null code and no field messages.
        if (response.Content.Headers.ContentType?.MediaType?.Contains("json", StringComparison.OrdinalIgnoreCase) ?? false)
        {
            // Malformed JSON makes Parse throw JsonException, which escapes in place of the
            // ApiException.
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            var root = document.RootElement;

            // A JSON null gives a null code, the same as a missing property.
            if (root.TryGetProperty("code", out var codeElement))
            {
                code = codeElement.GetString();
            }

            // The kind check leaves traceId null when the body sends a number or object there.
            if (root.TryGetProperty("traceId", out var traceElement) && traceElement.ValueKind == JsonValueKind.String)
            {
                traceId = traceElement.GetString();
            }

            // Only an object maps to fields; any other shape leaves the dictionary empty.
            if (root.TryGetProperty("errors", out var errorsElement) && errorsElement.ValueKind == JsonValueKind.Object)
            {
                foreach (var field in errorsElement.EnumerateObject())
                {
                    // Each field must hold an array. Null entries become empty strings, so ["a",
                    // null] gives ["a", ""]; a repeated field name keeps its last array.
                    errors[field.Name] = field.Value.EnumerateArray().Select(v => v.GetString() ?? string.Empty).ToArray();
                }
            }
        }

        // Thrown for every non-success status, with whatever parts of the body could be read.
        throw new ApiException(response.StatusCode, code, errors, traceId);
    }
}
