namespace Evtatec.Core.Contracts;

/// <summary>
/// Request body to register or refresh a push-delivery device.
/// <para>
/// <see cref="Token"/> is used by native platforms; <see cref="WebPush"/> carries the
/// browser subscription for web devices.
/// </para>
/// </summary>
public sealed record DeviceRequest(
    DevicePlatform Platform,
    string? Name,
    string? Token,
    WebPushSubscription? WebPush);
