using Evtatec.Core.Contracts;

namespace Evtatec.Shared.Services;

/// <summary>
/// Where the event list lives for a given platform. The server-connected
/// host goes to the API; the device host keeps its own copy and keeps
/// answering when the server does not.
/// </summary>
public interface IEventStore
{
    /// <summary>
    /// On the device host this answers from the local copy, so it can differ from the server while
    /// the server is unreachable.
    /// </summary>
    Task<IReadOnlyList<EventResponse>> GetEventsAsync(CancellationToken ct = default);

    Task<EventResponse> GetEventAsync(Guid id, CancellationToken ct = default);

    Task<EventResponse> CreateEventAsync(EventRequest request, CancellationToken ct = default);

    /// <remarks>The device keeps its notification schedule in step.</remarks>
    Task<EventResponse> UpdateEventAsync(Guid id, EventRequest request, CancellationToken ct = default);

    Task DeleteEventAsync(Guid id, CancellationToken ct = default);

    Task<AlertResponse> CreateAlertAsync(Guid eventId, AlertRequest request, CancellationToken ct = default);

    /// <summary>
    /// Both ids are needed; an alert is addressed only within its own event.
    /// </summary>
    Task DeleteAlertAsync(Guid eventId, Guid alertId, CancellationToken ct = default);

    /// <summary>
    /// Replace mode drops the events it names and anything they depend on,
    /// which is not undoable — the caller owns the confirmation.
    /// </summary>
    Task<ImportResponse> ImportAsync(ImportRequest request, CancellationToken ct = default);
}
