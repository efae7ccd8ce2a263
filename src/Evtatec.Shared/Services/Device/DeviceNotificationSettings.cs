using Evtatec.Core.Notifications;

namespace Evtatec.Shared.Services.Device;

/// <summary>
/// Device preferences for notifications: whether event names are shown and
/// which language the notification text uses.
/// </summary>
public sealed class DeviceNotificationSettings
{
    private const string ShowEventNameKey = "evtatec.notifications.showEventName";
    /// <summary>
    /// Values are stored as the text "true" or "false".
    /// </summary>
    private IPreferenceStorage storage;

    public DeviceNotificationSettings(IPreferenceStorage storage)
    {
        this.storage = storage;
    }

    /// <summary>Raised when notification presentation changes.</summary>
    public event Action? Changed;

    // Anything other than an explicit false shows event names.
    public async Task<bool> GetShowEventNameAsync() =>
        await storage.GetAsync(ShowEventNameKey) != "false";

    public async Task SaveAsync(bool showEventName)
    {
        await storage.SetAsync(ShowEventNameKey, showEventName ? "true" : "false");
        // Raised only after the value has been written, so listeners read the new setting.
        Changed?.Invoke();
    }

    // Use the stored interface language, falling back to the system culture or English.
    public async Task<NotificationOptions> GetOptionsAsync()
    {
        var stored = await storage.GetAsync(AppPreferences.LanguageKey);
        // A stored value other than de or en, including none, is ignored. A system culture such as
        // de-AT still maps to de.
        var language = stored is "de" or "en"
            ? stored
            : AppPreferences.SystemCulture.TwoLetterISOLanguageName == "de" ? "de" : "en";
        return new NotificationOptions(language, await GetShowEventNameAsync());
    }
}
