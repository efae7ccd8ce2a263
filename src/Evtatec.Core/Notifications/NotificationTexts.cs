using System.Globalization;
using Evtatec.Core.Events;
using Evtatec.Core.Time;
using NodaTime;

namespace Evtatec.Core.Notifications;

/// <summary>A delivery-ready notification: title, body, replacement tag and the page it opens.</summary>
public sealed record NotificationContent(string Title, string Body, string Tag, string Url);

/// <summary>Builds the notification texts in English or German.</summary>
public static class NotificationTexts
{
    /// <summary>The text for one fire of an alert at <paramref name="target"/>.</summary>
    public static NotificationContent Create(NotificationOptions options, Guid eventId, string eventName, Guid alertId, AlertDefinition alert, FireKind kind, Instant target, ZonedDateTime start)
    {
        // Every language except "en", including "system", gets German texts and de-DE number
        // formatting.
        var german = options.Language != "en";
        var culture = CultureInfo.GetCultureInfo(german ? "de-DE" : "en-US");
        // With event names hidden, the title shows only the app name and reveals nothing of the
        // event.
        var title = options.ShowEventName ? eventName : "Evtatec";

        // A missing value reads as 0 and a missing unit as days, though validation requires both
        // for these kinds. Anniversary counts completed years from start to target: start
        // 2015-06-01 and target 2025-06-01 give 10, "10th anniversary". Every other kind gets the
        // plain eve or start text.
        var body = alert.Kind switch
        {
            AlertKind.Milestone => Milestone(Quantity(alert.Value.GetValueOrDefault(), alert.Unit ?? TimeUnit.Days, german, culture), kind, german),
            AlertKind.Countdown => Countdown(Quantity(alert.Value.GetValueOrDefault(), alert.Unit ?? TimeUnit.Days, german, culture), kind, german),
            AlertKind.Anniversary => Milestone(Anniversary(TimeCalculator.CompletedUnits(start, target, TimeUnit.Years), german), kind, german),
            _ => kind == FireKind.DayBefore
                ? (german ? "Morgen ist es so weit." : "Tomorrow is the day.")
                : (german ? "Jetzt ist es so weit! 🎉" : "The moment has come! 🎉"),
        };

        // Alert + target identify one delivered occurrence (the eve reminder and the ontime firing
        // of a same-day alert share a target); the tag lets a newer one replace the older.
        return new NotificationContent(title, body, $"{alertId:N}-{target.ToUnixTimeSeconds()}", $"/event/{eventId}");
    }

    /// <summary>The text of the settings' "send a test notification" action.</summary>
    public static NotificationContent Test(string language) =>
        new("Evtatec", language == "en" ? "Notifications are working. 🎉" : "Benachrichtigungen funktionieren. 🎉", "test", "/settings");

    // "Morgen: 30 Tage" / "30 days – congratulations! 🎉": the reached quantity.
    private static string Milestone(string what, FireKind kind, bool german) =>
        kind == FireKind.DayBefore
            ? (german ? $"Morgen: {what}" : $"Tomorrow: {what}")
            : (german ? $"{what} – herzlichen Glückwunsch! 🎉" : $"{what} – congratulations! 🎉");

    // "Nur noch 30 Tage!" / "Only 30 days to go!": the unit phrased as what remains.
    private static string Countdown(string what, FireKind kind, bool german) =>
        kind == FireKind.DayBefore
            ? (german ? $"Morgen: nur noch {what}" : $"Tomorrow: only {what} to go")
            : (german ? $"Nur noch {what}! ⏳" : $"Only {what} to go! ⏳");

    // "10. Jahrestag" / "10th anniversary": the number with its ordinal suffix.
    private static string Anniversary(long years, bool german) => german ? $"{years}. Jahrestag" : $"{years}{OrdinalSuffix(years)} anniversary";

    /// <summary>
    /// 11 to 13 take "th" even though they end in 1 to 3: 11th, 112th, but 21st, 22nd, 23rd.
    /// </summary>
    private static string OrdinalSuffix(long n) =>
        n % 100 is 11 or 12 or 13 ? "th" :
        (n % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" };

    // "30 Tage" / "30 days": the number formatted in the notification's culture, then the unit word.
    private static string Quantity(long value, TimeUnit unit, bool german, CultureInfo culture)
    {
        // Only exactly 1 is singular, so 0 reads "0 days" / "0 Tage".
        var singular = value == 1;
        // The English arm lowercases the unit name and drops the trailing 's' for one: Days gives
        // "day" or "days". Trimming '\0' from the plural removes nothing.
        var word = (unit, german, singular) switch
        {
            (TimeUnit.Years, true, true) => "Jahr",
            (TimeUnit.Years, true, false) => "Jahre",
            (TimeUnit.Months, true, true) => "Monat",
            (TimeUnit.Months, true, false) => "Monate",
            (TimeUnit.Weeks, true, true) => "Woche",
            (TimeUnit.Weeks, true, false) => "Wochen",
            (TimeUnit.Days, true, true) => "Tag",
            (TimeUnit.Days, true, false) => "Tage",
            (TimeUnit.Hours, true, true) => "Stunde",
            (TimeUnit.Hours, true, false) => "Stunden",
            (TimeUnit.Minutes, true, true) => "Minute",
            (TimeUnit.Minutes, true, false) => "Minuten",
            (TimeUnit.Seconds, true, true) => "Sekunde",
            (TimeUnit.Seconds, true, false) => "Sekunden",
            _ => unit.ToString().ToLowerInvariant().TrimEnd(singular ? 's' : '\0'),
        };
        // N0 groups thousands by culture: 10000 gives "10,000" in en-US and "10.000" in de-DE.
        return $"{value.ToString("N0", culture)} {word}";
    }
}
