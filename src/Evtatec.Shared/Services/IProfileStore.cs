using Evtatec.Core.Contracts;

namespace Evtatec.Shared.Services;

/// <summary>
/// Where the profile lives for a given platform: the service's account, or the device's own preferences.
/// </summary>
public interface IProfileStore
{
    /// <summary>
    /// The device implementation also answers updates by calling this read.
    /// </summary>
    Task<ProfileResponse> GetProfileAsync(CancellationToken ct = default);

    /// <remarks>A rejected request is an <see cref="ApiException"/> with the field errors.</remarks>
    Task<ProfileResponse> UpdateProfileAsync(ProfileRequest request, CancellationToken ct = default);
}
