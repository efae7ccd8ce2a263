/*
 * Describes a client log report: one ClientInfo about the sending app plus a list of entries. Each
 * entry carries a NodaTime Instant, a level, a category, a message and optional exception and page
 * text. ClientInfo.Platform is a plain string rather than DevicePlatform.
 */
using System.Collections.Generic;
using NodaTime;

namespace Evtatec.Core.Contracts;

/// <summary>
/// Declaration order gives Warning 0, Error 1 and Critical 2, so numeric comparison follows
/// severity.
/// </summary>
public enum ClientLogLevel
{
    Warning,
    Error,
    Critical,
}

public enum DevicePlatform
{
    Android,
    iOS,
    Web,
}

public sealed record ClientLogRequest(
    ClientInfo Client,
    IReadOnlyList<ClientLogEntry> Entries);

public sealed record ClientInfo(
    string Platform,
    string AppVersion,
    string OsVersion,
    string? Device,
    string? Culture,
    string? InstallationId,
    string? SessionId);

public sealed record ClientLogEntry(
    Instant Timestamp,
    ClientLogLevel Level,
    string Category,
    string Message,
    string? ExceptionType = default,
    string? Exception = default,
    string? Page = default,
    int Count = 1);
