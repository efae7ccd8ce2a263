using System.Net;

namespace Evtatec.Shared.Services;

/// <summary>A failed call to the service, with what the error body said about it.</summary>
public sealed class ApiException : Exception
{
    /// <summary>
    /// The message carries only the numeric status and the code; field errors and the trace id are
    /// kept on the properties for callers to read.
    /// </summary>
    public ApiException(HttpStatusCode status, string? code, IReadOnlyDictionary<string, string[]> errors, string? traceId = null)
        : base($"The service answered {(int)status} {code}.")
    {
        Status = status;
        Code = code;
        Errors = errors;
        TraceId = traceId;
    }

    /// <summary>The response's status code.</summary>
    public HttpStatusCode Status { get; }

    /// <summary>The error code from the body, if it gave one.</summary>
    public string? Code { get; }

    /// <summary>Validation messages by field.</summary>
    public IReadOnlyDictionary<string, string[]> Errors { get; }

    /// <summary>The trace id from the body, if it gave one.</summary>
    public string? TraceId { get; }
}
