using System.Net;
using Evtatec.Core.Contracts;
using Evtatec.Core.Validation;
using NodaTime;

namespace Evtatec.Shared.Services.Device;

/// <summary>Profile + the toast-only preference, entirely on the device.</summary>
public sealed class DeviceProfileStore(
    AppPreferences preferences,
    DeviceNotificationSettings notifications,
    IPreferenceStorage storage) : IProfileStore
{
    /// <summary>
    /// The preferences are loaded on every read, not only the first.
    /// </summary>
    public async Task<ProfileResponse> GetProfileAsync(CancellationToken ct = default)
    {
        // First read after a cold start may happen before AppPreferences.LoadAsync
        // has written the settled defaults back to storage.
        await preferences.LoadAsync();
        return new ProfileResponse(
            preferences.TimeZone.Id,
            preferences.Language,
            preferences.Theme,
            await notifications.GetShowEventNameAsync());
    }

    public async Task<ProfileResponse> UpdateProfileAsync(ProfileRequest request, CancellationToken ct = default)
    {
        // Validated against the built-in Tzdb provider.
        var errors = ProfileValidator.Validate(request, DateTimeZoneProviders.Tzdb);
        if (errors.Count > 0)
        {
            // Codes are grouped by field as they come, without removing repeats.
            throw new ApiException(
                HttpStatusCode.BadRequest,
                null,
                errors.GroupBy(e => e.Field).ToDictionary(g => g.Key, g => g.Select(e => e.Code).ToArray()));
        }

        // Time zone and language come from the device pickers and go to
        // AppPreferences; the language is stored first so the replan uses it.
        await storage.SetAsync(AppPreferences.LanguageKey, request.Language);
        // This raises the notification settings' Changed, which listeners may use to replan.
        await notifications.SaveAsync(request.ShowEventNameInPush);

        // The profile is read back from storage, so the response reflects what was actually saved.
        return await GetProfileAsync(ct);
    }
}
