/*
 * Tests core rules that need no app: cleaning client log entries and computing their signatures,
 * comparing app versions, and reading export files back.
 */
using Evtatec.Core;
using Evtatec.Core.Contracts;
using Evtatec.Core.Diagnostics;
using Evtatec.Core.Versioning;
using NodaTime;

namespace Evtatec.Tests.Core;

public class ClientRulesTests
{
    [Fact]
    public void Log_entries_are_trimmed_to_their_limits_and_repeats_share_a_signature()
    {
        // The category is padded with spaces, the message has 5,000 characters, the exception has
        // 20,000 and the count is 0.
        var entry = new ClientLogEntry(Instant.FromUnixTimeSeconds(1), ClientLogLevel.Error, " Store ", new string('m', 5000),
            "System.IO.IOException", new string('x', 20_000), "/settings", 0);

        var clean = ClientLogRules.Clean(entry);

        // Clean trims the category, cuts the message and exception to their maximum lengths and
        // raises the count from 0 to 1.
        Assert.Equal(("Store", ClientLogRules.MaxMessageLength, ClientLogRules.MaxExceptionLength, 1),
            (clean.Category, clean.Message.Length, clean.Exception!.Length, clean.Count));
        // The signature ignores the page and the timestamp but includes the level.
        Assert.Equal(ClientLogRules.Signature(clean), ClientLogRules.Signature(ClientLogRules.Clean(entry with { Page = "/", Timestamp = Instant.MaxValue })));
        Assert.NotEqual(ClientLogRules.Signature(clean), ClientLogRules.Signature(clean with { Level = ClientLogLevel.Critical }));
    }

    [Fact]
    public void Versions_compare_by_number_then_build()
    {
        var current = AppVersion.Of(new AppRelease("1.9.0", 7));

        Assert.True(AppVersion.Of(new AppRelease("1.10.0", 1)).IsNewerThan(current));
        Assert.True(AppVersion.Of(new AppRelease("1.9.0", 8)).IsNewerThan(current));
        Assert.False(current.IsNewerThan(current));
        // A version that cannot be parsed is never newer.
        Assert.False(AppVersion.Of(new AppRelease("garbage", 99)).IsNewerThan(current));
        Assert.Equal(new AppVersion("1.0.0", 0), AppVersion.Of(typeof(AppVersion).Assembly));
    }

    [Fact]
    public void Export_files_read_back_or_are_refused()
    {
        var json = """{"profile":{"timeZoneId":"UTC","language":"en","theme":"dark","showEventNameInPush":true},"events":[],"devices":[],"exportedAt":"2024-01-01T00:00:00Z"}""";

        Assert.True(ExportFile.TryRead(json, out var export));
        Assert.Equal("dark", export.Profile.Theme);
        // Blank text, truncated JSON and an object without the expected parts are all refused.
        Assert.False(ExportFile.TryRead("  ", out _));
        Assert.False(ExportFile.TryRead("{\"events\":", out _));
        Assert.False(ExportFile.TryRead("{}", out _));
    }
}
