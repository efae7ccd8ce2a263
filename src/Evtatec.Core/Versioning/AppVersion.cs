using System.Reflection;
using Evtatec.Core.Contracts;

namespace Evtatec.Core.Versioning;

/// <summary>A release's version number ("1.4.2") and build, compared number first, then build.</summary>
public sealed record AppVersion(string Number, int Build)
{
    public static AppVersion Of(AppRelease release) => new(release.Version, release.Build);

    /// <summary>The assembly's version: major.minor.build as the number, the revision as the build.</summary>
    public static AppVersion Of(Assembly assembly)
    {
        var version = assembly.GetName().Version ?? new Version(0, 0);
        // System.Version reports -1 for unset parts, clamped here to 0: assembly version 1.4 gives
        // "1.4.0", build 0.
        return new AppVersion($"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}", Math.Max(0, version.Revision));
    }

    public bool IsNewerThan(AppVersion other)
    {
        // Compared as versions, not text, so "1.10.0" is newer than "1.9.2". An equal number falls
        // back to the build.
        var order = Parse(Number).CompareTo(Parse(other.Number));
        return order > 0 || (order == 0 && Build > other.Build);
    }

    // An unreadable number sorts below every real one.
    private static Version Parse(string number) => Version.TryParse(number, out var version) ? version : new Version(0, 0);
}
