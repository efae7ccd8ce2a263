using Evtatec.Core.Contracts;

namespace Evtatec.Shared.Diagnostics;

public interface IErrorReportStore
{
    void Save(IReadOnlyList<ClientLogEntry> entries);

    /// <summary>Returns and forgets what was left from a previous run.</summary>
    IReadOnlyList<ClientLogEntry> TakeAll();
}

/// <summary>
/// Used when the host has nowhere to keep reports: saves nothing, and TakeAll is always empty.
/// </summary>
public sealed class NoErrorReportStore : IErrorReportStore
{
    public void Save(IReadOnlyList<ClientLogEntry> entries)
    {
    }

    public IReadOnlyList<ClientLogEntry> TakeAll() => [];
}
