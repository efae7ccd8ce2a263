namespace Evtatec.Core.Contracts;

/// <summary>
/// Browser Web Push subscription triple, as produced by the Push API.
/// </summary>
public sealed record WebPushSubscription(
    string Endpoint,
    string P256dh,
    string Auth);
