/*
 * Records that bundle a profile, its events and devices with the instant of export, plus a request
 * and a count reply for importing events.
 */
using NodaTime;

namespace Evtatec.Core.Contracts;

public sealed record AccountExport(
    ProfileResponse Profile,
    IReadOnlyList<EventResponse> Events,
    IReadOnlyList<DeviceResponse> Devices,
    Instant ExportedAt);

public sealed record ImportRequest(IReadOnlyList<EventResponse> Events, bool Replace);

public sealed record ImportResponse(int Imported, int Skipped);
