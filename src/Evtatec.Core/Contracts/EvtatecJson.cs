/*
 * Builds the shared System.Text.Json settings, which write enums as their names and use the
 * NodaTime converters with TZDB time zones.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using NodaTime;
using NodaTime.Serialization.SystemTextJson;

namespace Evtatec.Core.Contracts;

public static class EvtatecJson
{
    /// <summary>
    /// Changes the instance it is given and returns that same instance, so options owned elsewhere
    /// can be set up in place. CreateOptions starts from the Web defaults.
    /// </summary>
    public static JsonSerializerOptions Configure(JsonSerializerOptions options)
    {
        options.Converters.Add(new JsonStringEnumConverter());
        options.ConfigureForNodaTime(DateTimeZoneProviders.Tzdb);
        return options;
    }

    public static JsonSerializerOptions CreateOptions() =>
        Configure(new JsonSerializerOptions(JsonSerializerDefaults.Web));
}
