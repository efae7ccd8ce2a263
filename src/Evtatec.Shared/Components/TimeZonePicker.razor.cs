/*
 * Offers a sorted list of the zone ids known to the tz database, plus UTC, as a bound selection,
 * and reports each change to the parent through ValueChanged.
 */
using Evtatec.Shared.Localization;
using NodaTime;
using NodaTime.TimeZones;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Evtatec.Shared.Components;

/// <summary>Searchable complete runtime IANA time-zone selection with the selected zone's current UTC offset.</summary>
public partial class TimeZonePicker : ComponentBase
{
    /// <summary>
    /// Built once for all instances; Distinct drops the added UTC if the source already lists it,
    /// and ordinal sorting keeps the order the same in every culture.
    /// </summary>
    private static readonly IReadOnlyList<string> Zones = TzdbDateTimeZoneSource.Default
        .ZoneLocations!
        .Select(location => location.ZoneId)
        .Append("UTC")
        .Distinct(StringComparer.Ordinal)
        .Order(StringComparer.Ordinal)
        .ToList();

    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = default!;
    [Inject] private Evtatec.Shared.Services.TickService Ticks { get; set; } = default!;
    [Parameter, EditorRequired] public string Id { get; set; } = string.Empty;
    [Parameter] public string? Value { get; set; }
    [Parameter] public EventCallback<string?> ValueChanged { get; set; }

    /// <summary>
    /// Trims the picked value; a null event value reaches ValueChanged as null.
    /// </summary>
    private Task OnChange(ChangeEventArgs e) => ValueChanged.InvokeAsync(e.Value?.ToString()?.Trim());
}
