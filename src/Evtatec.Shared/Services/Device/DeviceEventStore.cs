/*
 * Keeps a device's events and their alerts in one JSON file and serves create, read, update,
 * delete, export and import requests against it. Every public operation goes through ReadAsync or
 * WriteAsync. These hold one semaphore, load the file once into a cached DeviceData, and hand the
 * current clock instant to a lambda. WriteAsync then saves the whole file and raises Changed after
 * releasing the lock. On the first load, events recorded under a tzdb version other than the
 * provider's are re-resolved and the file is rewritten. Rule failures surface as ApiException
 * values carrying an HTTP status, an optional code and per-field errors.
 */
using Evtatec.Core.Contracts;
using Evtatec.Core.Events;
using Evtatec.Core.Time;
using Evtatec.Core.Validation;
using Microsoft.Extensions.Logging;
using NodaTime;
using System.Net;
using System.Text.Json;

namespace Evtatec.Shared.Services.Device;

/// <summary>
/// Local event data for this device, kept in a JSON file. Date + time + IANA zone + offset
/// are authoritative. On open, events stored under another tzdb version are re-resolved
/// against the loaded tzdb with the stored offset preferred, and they are flagged for review
/// when that offset changes or the zone is unknown.
/// </summary>
public sealed class DeviceEventStore : IEventStore
{
    private static readonly JsonSerializerOptions Json = EvtatecJson.CreateOptions();
    /// <summary>
    /// Separate options so exports are indented for people to read, while the device file uses the
    /// compact shared settings.
    /// </summary>
    private static readonly JsonSerializerOptions ExportJson = new(EvtatecJson.CreateOptions())
    { WriteIndented = true };
    /// <summary>
    /// One shared empty error map for exceptions that carry no field errors.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> NoErrors =
        new Dictionary<string, string[]>();

    /// <summary>
    /// Allows one holder at a time, so loads, lambdas and saves never interleave between concurrent
    /// calls.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly string path;
    private readonly IClock clock;
    private readonly IDateTimeZoneProvider zones;
    private readonly ILogger<DeviceEventStore> logger;
    /// <summary>
    /// In-memory copy of the file, filled on first use and cleared when a save fails.
    /// </summary>
    private DeviceData? data;

    public DeviceEventStore(
        string path,
        IClock clock,
        IDateTimeZoneProvider zones,
        ILogger<DeviceEventStore> logger)
    {
        // Nothing is read here; the file is first touched by the first ReadAsync or WriteAsync
        // call.
        this.path = path;
        this.clock = clock;
        this.zones = zones;
        this.logger = logger;
    }

    /// <summary>Fires after any change that needs a desktop alert reschedule.</summary>
    public event Action? Changed;

    /// <summary>Error code used when the device data cannot be read or saved.</summary>
    public const string StorageFailed = "storage_failed";

    private sealed class DeviceData
    {
        /// <summary>
        /// Defaults to 1 for new data and for files that lack the property.
        /// </summary>
        public int Format { get; set; } = 1;
        public List<StoredEvent> Events { get; set; } = [];
    }

    private sealed class StoredEvent
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? Description { get; set; }
        public string IconKey { get; set; } = string.Empty;
        public LocalDateTime LocalDateTime { get; set; }
        public string TimeZoneId { get; set; } = string.Empty;
        /// <summary>
        /// The offset chosen when the event was resolved, kept so ambiguous local times keep the
        /// same instant across loads.
        /// </summary>
        public int OffsetSeconds { get; set; }
        public Instant Instant { get; set; }
        public string TzdbVersion { get; set; } = string.Empty;
        public bool NeedsReview { get; set; }
        /// <summary>
        /// Starts at 0; Apply raises it on every create or update, so a new event reports version
        /// 1.
        /// </summary>
        public ulong Version { get; set; }
        public Instant CreatedAt { get; set; }
        public Instant UpdatedAt { get; set; }
        public List<StoredAlert> Alerts { get; set; } = [];
    }

    private sealed class StoredAlert
    {
        public Guid Id { get; set; }
        public AlertKind Kind { get; set; }
        public long? Value { get; set; }
        public TimeUnit? Unit { get; set; }
        public bool RemindDayBefore { get; set; }
        public Instant CreatedAt { get; set; }

        /// <summary>
        /// Copies the definition fields and adds the identity and creation time that the store
        /// itself owns.
        /// </summary>
        public static StoredAlert From(Guid id, AlertDefinition definition, Instant createdAt) => new()
        {
            Id = id,
            Kind = definition.Kind,
            Value = definition.Value,
            Unit = definition.Unit,
            RemindDayBefore = definition.RemindDayBefore,
            CreatedAt = createdAt,
        };

        public AlertDefinition ToDefinition() => new(Kind, Value, Unit, RemindDayBefore);
    }

    private async Task<T> ReadAsync<T>(Func<DeviceData, Instant, T> read, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            // The whole read shares one instant, so every response built in this call is computed
            // against the same time.
            return read(await LoadAsync(), clock.GetCurrentInstant());
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task<T> WriteAsync<T>(Func<DeviceData, Instant, T> change, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        T result;
        try
        {
            var current = await LoadAsync();
            // If the lambda throws, nothing is saved and Changed does not fire.
            result = change(current, clock.GetCurrentInstant());
            await SaveAsync(current);
        }
        finally
        {
            gate.Release();
        }

        // Raised after the lock is released, so handlers can call back into the store without
        // waiting on the gate.
        Changed?.Invoke();
        return result;
    }

    public Task<IReadOnlyList<EventResponse>> GetEventsAsync(CancellationToken ct = default) =>
        ReadAsync<IReadOnlyList<EventResponse>>((d, now) => d.Events
            .OrderByDescending(e => e.CreatedAt)
            .Select(e => ToResponse(e, now))
            .ToList(), ct);

    public Task<EventResponse> GetEventAsync(Guid id, CancellationToken ct = default) =>
        ReadAsync((d, now) => ToResponse(Find(d, id), now), ct);

    public Task<EventResponse> CreateEventAsync(EventRequest request, CancellationToken ct = default) =>
        WriteAsync((d, now) =>
        {
            // Validation runs before the limit check, so an invalid request fails with 400 even
            // when the store is full.
            var moment = Validate(request);
            if (d.Events.Count >= EventRules.MaxEventsPerUser)
            {
                throw Conflict("limit_reached");
            }

            var stored = new StoredEvent
            {
                Id = Guid.CreateVersion7(),
                CreatedAt = now,
            };
            Apply(stored, request, moment, now);
            d.Events.Add(stored);
            return ToResponse(stored, now);
        }, ct);

    public Task<EventResponse> UpdateEventAsync(Guid id, EventRequest request, CancellationToken ct = default) =>
        WriteAsync((d, now) =>
        {
            var stored = Find(d, id);
            // Optimistic concurrency: with a stored version of 3, a request carrying 3 is applied
            // and the version becomes 4, while a request carrying 2 fails with version_conflict.
            if (request.Version != stored.Version)
            {
                throw Conflict("version_conflict");
            }

            Apply(stored, request, Validate(request), now);
            return ToResponse(stored, now);
        }, ct);

    public Task DeleteEventAsync(Guid id, CancellationToken ct = default) =>
        WriteAsync((d, now) =>
        {
            d.Events.Remove(Find(d, id));
            return true;
        }, ct);

    public Task<AlertResponse> CreateAlertAsync(Guid eventId, AlertRequest request, CancellationToken ct = default) =>
        WriteAsync((d, now) =>
        {
            var stored = Find(d, eventId);
            // An event whose zone is no longer known has no start time, so alerts can't be
            // scheduled and the call reports not found.
            var start = StartOf(stored) ?? throw NotFound();

            var definition = new AlertDefinition(request.Kind, request.Value, request.Unit, request.RemindDayBefore);
            var errors = AlertValidator.Validate(definition, start, now);
            if (errors.Count > 0)
            {
                throw Invalid(errors);
            }

            // Checks run in this order: alert validation, the per-event limit, then duplicates.
            if (stored.Alerts.Count >= EventRules.MaxAlertsPerEvent)
            {
                throw Conflict("limit_reached");
            }
            // Two alerts count as duplicates when kind, value and unit match; RemindDayBefore is
            // not compared.
            if (stored.Alerts.Any(a => a.Kind == definition.Kind && a.Value == definition.Value && a.Unit == definition.Unit))
            {
                throw Conflict("duplicate");
            }

            var alert = StoredAlert.From(Guid.CreateVersion7(), definition, now);
            stored.Alerts.Add(alert);
            return ToResponse(alert, start, now);
        }, ct);

    public Task DeleteAlertAsync(Guid eventId, Guid alertId, CancellationToken ct = default) =>
        WriteAsync((d, now) =>
        {
            var stored = Find(d, eventId);
            var alert = stored.Alerts.SingleOrDefault(a => a.Id == alertId) ?? throw NotFound();
            // The Remove result is discarded by the returned Task.
            return stored.Alerts.Remove(alert);
        }, ct);

    public async Task<string> ExportAsync(ProfileResponse profile, CancellationToken ct = default)
    {
        // Oldest events come first, which is the reverse of GetEventsAsync.
        var events = await ReadAsync((d, now) => d.Events
            .OrderBy(e => e.CreatedAt)
            .Select(e => ToResponse(e, now))
            .ToList(), ct);
        // The export time is read separately from the instant used to build the event responses.
        var export = new AccountExport(profile, events, [], clock.GetCurrentInstant());
        return JsonSerializer.Serialize(export, ExportJson);
    }

    public Task<ImportResponse> ImportAsync(ImportRequest request, CancellationToken ct = default)
    {
        // Checked before taking the lock, so a missing list fails with a Required error on Events
        // and nothing is written.
        if (request.Events is null)
        {
            throw Invalid(new[] { new ValidationError("Events", ValidationCodes.Required) });
        }

        return WriteAsync((d, now) =>
        {
            // Works on a new list that replaces d.Events only at the end, so an exception partway
            // through leaves the stored events as they were.
            var events = request.Replace ? new List<StoredEvent>() : d.Events.ToList();
            var imported = 0;
            var skipped = 0;
            var index = 0;
            foreach (var incoming in request.Events)
            {
                // Each imported event gets its own tick so the import order survives sorting by creation time.
                var createdAt = now + Duration.FromTicks(index);
                // An entry is skipped when the limit is reached, when ImportValidator rejects it,
                // or when its id already exists. An empty id never matches because stored ids are
                // never empty.
                if (events.Count >= EventRules.MaxEventsPerUser ||
                    ImportValidator.Check(incoming, zones, createdAt) is not { } valid ||
                    events.Any(e => e.Id == valid.Id))
                {
                    skipped++;
                    continue;
                }

                var stored = new StoredEvent
                {
                    Id = valid.Id == Guid.Empty ? Guid.CreateVersion7() : valid.Id,
                    CreatedAt = createdAt,
                };
                Apply(stored, valid.Request, valid.Moment, createdAt);
                // Alerts get ticks 0, 1, 2 after the event's creation time, so ToResponse, which
                // sorts alerts by CreatedAt, returns them in file order.
                stored.Alerts.AddRange(valid.Alerts.Select((a, i) => StoredAlert.From(
                    Guid.CreateVersion7(), a, createdAt + Duration.FromTicks(i))));
                events.Add(stored);
                imported++;
                // Only imported entries advance the tick. With entries A, bad B and C, A gets now
                // + 0 and C gets now + 1.
                index++;
            }
            d.Events = events;
            return new ImportResponse(imported, skipped);
        }, ct);
    }

    public Task DeleteAllAsync(CancellationToken ct = default) =>
        WriteAsync((d, now) =>
        {
            d.Events.Clear();
            return true;
        }, ct);

    private async Task<DeviceData> LoadAsync()
    {
        // After the first successful load, every call works on this cached object and the file is
        // only written, not read again.
        if (data is not null)
        {
            return data;
        }

        try
        {
            var loaded = File.Exists(path) ? await ReadFileAsync() : new DeviceData();
            // Events whose zone was re-resolved are written back at once, so the work is saved
            // even if no change follows.
            if (ApplyTimeZoneUpdates(loaded))
            {
                await WriteFileAsync(loaded);
            }
            data = loaded;
            return loaded;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogError(ex, "Device data could not be read.");
            throw new ApiException(HttpStatusCode.InternalServerError, StorageFailed, NoErrors, null);
        }
    }

    private async Task<DeviceData> ReadFileAsync()
    {
        try
        {
            await using var stream = File.OpenRead(path);
            // An empty JSON null yields fresh empty data rather than null.
            return await JsonSerializer.DeserializeAsync<DeviceData>(stream, Json) ?? new DeviceData();
        }
        catch (JsonException ex)
        {
            // For example, events.json becomes events.json.unreadable-1700000000, and any earlier
            // backup with that name is overwritten.
            var backup = $"{path}.unreadable-{clock.GetCurrentInstant().ToUnixTimeSeconds()}";
            File.Move(path, backup, true);
            logger.LogError(ex, "Device data was unreadable and has been moved to {Backup}.", backup);
            // The store then continues empty; the new empty data is written only when the next
            // change is saved.
            return new DeviceData();
        }
    }

    private async Task SaveAsync(DeviceData current)
    {
        try
        {
            await WriteFileAsync(current);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Dropping the cache discards the change that failed to save, so the next call reloads
            // what is actually on disk.
            data = null;
            logger.LogError(ex, "Device data could not be saved.");
            throw new ApiException(HttpStatusCode.InternalServerError, StorageFailed, NoErrors, null);
        }
    }

    private async Task WriteFileAsync(DeviceData current)
    {
        // Creates the parent folder of the full path, so a first save works in a directory that
        // does not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temp = path + ".tmp";
        await using (var stream = File.Create(temp))
        {
            await JsonSerializer.SerializeAsync(stream, current, Json);
        }
        // Writing to path.tmp first and then replacing means a failure during serialization leaves
        // the previous file intact.
        File.Move(temp, path, true);
    }

    private bool ApplyTimeZoneUpdates(DeviceData current)
    {
        var changed = false;
        var offsetChanged = false;
        // Only events stamped with a different tzdb version than the loaded provider are
        // revisited.
        foreach (var stored in current.Events.Where(e => e.TzdbVersion != zones.VersionId))
        {
            changed = true;
            var zone = zones.GetZoneOrNull(stored.TimeZoneId);
            if (zone is null)
            {
                // The version stamp is left unchanged, so this event is picked up, and the file
                // rewritten, on every later load until the zone resolves.
                stored.NeedsReview = true;
                continue;
            }

            // The stored offset is passed as the preferred one, and offsetChanged reports whether
            // the zone rules now give a different offset.
            var moment = EventTime.Reresolve(
                stored.LocalDateTime, zone, Offset.FromSeconds(stored.OffsetSeconds), out offsetChanged);
            if (offsetChanged)
            {
                stored.OffsetSeconds = moment.Offset.Seconds;
                stored.NeedsReview = true;
            }
            // The instant and version are refreshed even when the offset is unchanged.
            stored.Instant = moment.ToInstant();
            stored.TzdbVersion = zones.VersionId;
        }
        return changed;
    }

    private ZonedDateTime Validate(EventRequest request)
    {
        var errors = EventValidator.Validate(ToInput(request), zones, out var moment);
        // Errors take priority. With no errors but also no moment, the request still fails with
        // 400 and an empty error map.
        if (errors.Count <= 0 && moment.HasValue)
        {
            return moment.Value;
        }
        throw Invalid(errors);
    }

    private void Apply(StoredEvent stored, EventRequest request, ZonedDateTime moment, Instant now)
    {
        stored.Name = request.Name.Trim();
        // Blank or whitespace-only descriptions are stored as null; other text is trimmed.
        stored.Description = string.IsNullOrWhiteSpace(request.Description) ? null : request.Description.Trim();
        stored.IconKey = request.IconKey;
        stored.LocalDateTime = request.LocalDateTime;
        stored.TimeZoneId = moment.Zone.Id;
        stored.OffsetSeconds = moment.Offset.Seconds;
        stored.Instant = moment.ToInstant();
        stored.TzdbVersion = zones.VersionId;
        // Saving an event through create, update or import clears any review flag set when time
        // zones were updated.
        stored.NeedsReview = false;
        stored.UpdatedAt = now;
        stored.Version++;
    }

    private ZonedDateTime? StartOf(StoredEvent stored)
    {
        var zone = zones.GetZoneOrNull(stored.TimeZoneId);
        if (zone is null)
        {
            return null;
        }
        // Rebuilds the start time from the stored local time and offset rather than from the
        // stored instant.
        return EventTime.FromStored(stored.LocalDateTime, zone, Offset.FromSeconds(stored.OffsetSeconds));
    }

    private EventResponse ToResponse(StoredEvent stored, Instant now)
    {
        // A null start, from an unknown zone, still gives a response, but its alerts carry no next
        // fire time.
        var start = StartOf(stored);
        return new EventResponse(
            stored.Id,
            stored.Name,
            stored.Description,
            stored.IconKey,
            stored.LocalDateTime,
            stored.TimeZoneId,
            Offset.FromSeconds(stored.OffsetSeconds),
            stored.Instant,
            stored.NeedsReview,
            stored.Version,
            stored.Alerts
                .OrderBy(a => a.CreatedAt)
                .Select(a => ToResponse(a, start, now))
                .ToList());
    }

    private static AlertResponse ToResponse(StoredAlert alert, ZonedDateTime? start, Instant now)
    {
        // When there is no start, or AlertSchedule returns null, the alert's next fire time and
        // kind are both null.
        var fire = start is { } eventStart
            ? AlertSchedule.NextFire(alert.ToDefinition(), eventStart, now)
            : null;
        return new AlertResponse(alert.Id, alert.Kind, alert.Value, alert.Unit, alert.RemindDayBefore, fire?.At, fire?.Kind);
    }

    private static EventInput ToInput(EventRequest request) =>
        new(request.Name, request.Description, request.IconKey, request.LocalDateTime, request.TimeZoneId, request.PreferredOffset);

    /// <summary>
    /// A missing id becomes a 404 with no code. SingleOrDefault would also throw if two events
    /// shared an id.
    /// </summary>
    private static StoredEvent Find(DeviceData current, Guid id) =>
        current.Events.SingleOrDefault(e => e.Id == id) ?? throw NotFound();

    private static ApiException NotFound() =>
        new(HttpStatusCode.NotFound, null, NoErrors, null);

    private static ApiException Conflict(string code) =>
        new(HttpStatusCode.Conflict, code, NoErrors, null);

    /// <summary>
    /// Groups errors by field and removes repeated codes. Name with codes a, a and b becomes Name →
    /// [a, b].
    /// </summary>
    private static ApiException Invalid(IReadOnlyList<ValidationError> errors) =>
        new(HttpStatusCode.BadRequest, null, errors
            .GroupBy(e => e.Field)
            .ToDictionary(g => g.Key, g => g.Select(e => e.Code).Distinct().ToArray()), null);
}
