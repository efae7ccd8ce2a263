using System.Globalization;
using Evtatec.Core.Validation;
using Microsoft.JSInterop;
using NodaTime;

namespace Evtatec.Shared.Services;

/// <summary>Display preferences kept in the platform store: language, theme, time zone and the list's view and sort.</summary>
public sealed class AppPreferences
{
    private readonly IPreferenceStorage storage;
    private readonly IJSRuntime js;

    /// <summary>The time-zone setting that follows the device.</summary>
    public const string Automatic = "auto";

    /// <summary>Storage key for the chosen language.</summary>
    public const string LanguageKey = "evtatec.language";
    private const string ThemeKey = "evtatec.theme";
    private const string TimeZoneKey = "evtatec.timezone";
    private const string ListViewKey = "evtatec.list.view";
    private const string ListSortKey = "evtatec.list.sort";
    private bool loaded;

    // The culture the platform came up in, before any of this rewrites it. Every "follow the
    // device" falls back here rather than reading CurrentCulture back, which applying a
    // preference replaces.
    private static CultureInfo? systemCulture;

    /// <summary>Starts from the defaults until <see cref="LoadAsync"/> reads the store.</summary>
    public AppPreferences(IPreferenceStorage storage, IJSRuntime js)
    {
        this.storage = storage;
        this.js = js;
        Language = "system";
        Theme = "system";
        TimeZoneSetting = Automatic;
        CompactList = true;
        ListSort = EventList.SortNext;
    }

    /// <summary>Raised when language, theme or time zone have been saved.</summary>
    public event Action? Changed;

    /// <summary>The chosen language, or "system".</summary>
    public string Language { get; private set; }

    /// <summary>The chosen theme, or "system".</summary>
    public string Theme { get; private set; }

    /// <summary>A time-zone id, or <see cref="Automatic"/>.</summary>
    public string TimeZoneSetting { get; private set; }

    /// <summary>Whether any of language, theme or time zone was found in the store.</summary>
    public bool HasStoredValues { get; private set; }

    /// <summary>Whether the list shows compact rows rather than detailed ones.</summary>
    public bool CompactList { get; private set; }

    /// <summary>The list's sort mode, one of <see cref="EventList.Sorts"/>.</summary>
    public string ListSort { get; private set; }

    /// <summary>The device's own time zone.</summary>
    public static DateTimeZone DeviceTimeZone => DateTimeZoneProviders.Tzdb.GetSystemDefault();

    /// <summary>The zone to display in: the chosen one if it is known, otherwise the device's.</summary>
    public DateTimeZone TimeZone =>
        TimeZoneSetting != Automatic && DateTimeZoneProviders.Tzdb.GetZoneOrNull(TimeZoneSetting) is { } zone
            ? zone
            : DeviceTimeZone;

    /// <summary>Reads the stored values once, dropping any that are no longer valid, and applies the theme.</summary>
    public async Task LoadAsync()
    {
        // Only the first call reads the store, so a later call cannot overwrite values saved since
        // then.
        if (loaded)
        {
            return;
        }

        var language = await storage.GetAsync(LanguageKey);
        var theme = await storage.GetAsync(ThemeKey);
        var timeZone = await storage.GetAsync(TimeZoneKey);
        // Worked out before validation, so a stored value that is then discarded as invalid still
        // counts as stored.
        HasStoredValues = language is not null || theme is not null || timeZone is not null;

        Language = language is not null && ProfileRules.Languages.Contains(language) ? language : "system";
        Theme = theme is not null && ProfileRules.Themes.Contains(theme) ? theme : "system";
        // "auto" is kept as is; any other id must still be known to Tzdb, or the setting falls
        // back to Automatic.
        TimeZoneSetting = timeZone is not null && (timeZone == Automatic || DateTimeZoneProviders.Tzdb.GetZoneOrNull(timeZone) is not null)
            ? timeZone
            : Automatic;

        // A missing value or anything but "detailed" gives compact rows, which makes compact the
        // default.
        CompactList = await storage.GetAsync(ListViewKey) != "detailed";
        var sort = await storage.GetAsync(ListSortKey);
        ListSort = sort is not null && EventList.Sorts.Contains(sort) ? sort : EventList.SortNext;

        // Set before the theme is applied, so if that JS call throws, the values read here stay
        // loaded and are not read again.
        loaded = true;
        await ApplyThemeAsync();
    }

    /// <summary>Stores language, theme and time zone and applies the theme.</summary>
    /// <returns>Whether the language changed.</returns>
    public async Task<bool> SaveAsync(string language, string theme, string timeZoneSetting)
    {
        // Compared before the assignment below; afterwards it would always be equal.
        var languageChanged = language != Language;
        Language = language;
        Theme = theme;
        TimeZoneSetting = timeZoneSetting;

        // Values are stored exactly as given. A later LoadAsync replaces any that fail its checks.
        await storage.SetAsync(LanguageKey, language);
        await storage.SetAsync(ThemeKey, theme);
        await storage.SetAsync(TimeZoneKey, timeZoneSetting);
        HasStoredValues = true;

        await ApplyThemeAsync();
        Changed?.Invoke();
        return languageChanged;
    }

    /// <summary>Stores the list's view and sort; an unknown sort falls back to the default.</summary>
    public async Task SaveListAsync(bool compact, string sort)
    {
        CompactList = compact;
        ListSort = EventList.Sorts.Contains(sort) ? sort : EventList.SortNext;
        await storage.SetAsync(ListViewKey, compact ? "compact" : "detailed");
        await storage.SetAsync(ListSortKey, ListSort);
    }

    /// <summary>The culture for a supported language, or null to follow the system.</summary>
    public static CultureInfo? CultureFor(string? language) => language switch
    {
        "de" => CultureInfo.GetCultureInfo("de-DE"),
        "en" => CultureInfo.GetCultureInfo("en-US"),
        _ => null,
    };

    /// <summary>The culture the platform started in.</summary>
    public static CultureInfo SystemCulture => systemCulture ?? CultureInfo.CurrentUICulture;

    /// <summary>Makes the language's culture current everywhere, or the system's when none is chosen.</summary>
    public static void ApplyCulture(string? language)
    {
        // Captured only on the first call, before anything below replaces CurrentUICulture, so
        // later calls still fall back to the start-up culture.
        systemCulture ??= CultureInfo.CurrentUICulture;

        var culture = CultureFor(language) ?? systemCulture;
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
    }

    private async Task ApplyThemeAsync()
    {
        // The module is imported on every call and disposed when the call ends.
        await using var module = await js.InvokeAsync<IJSObjectReference>("import", "./_content/Evtatec.Shared/js/app.js");
        // Sends the language of whatever ApplyCulture last made current, e.g. "de" for de-DE.
        await module.InvokeVoidAsync("applyTheme", Theme, CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
    }
}
