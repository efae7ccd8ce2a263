/*
 * Immutable records that carry a device's platform, name and last-seen instant, the web push
 * public key, and push test counts.
 */
namespace Evtatec.Core.Contracts;

public sealed record DeviceResponse(
    Guid Id,
    DevicePlatform Platform,
    string Name,
    NodaTime.Instant LastSeenAt);

public sealed record PushConfigResponse(string WebPushPublicKey);

public sealed record TestPushResponse(int Delivered, int Devices);
