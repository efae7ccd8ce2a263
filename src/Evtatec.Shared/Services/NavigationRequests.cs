namespace Evtatec.Shared.Services;

/// <summary>A request to move to another page, which the layout carries out.</summary>
public sealed class NavigationRequests
{
    private string? pending;

    /// <summary>Raised when a path has been queued for the layout to act on.</summary>
    public event Action? Requested;

    /// <summary>Queues a move to the given path; the layout does it, asynchronously.</summary>
    public void Request(string path)
    {
        // A path, not a URL: this never sends the app off-site.
        if (path.StartsWith('/') && !path.StartsWith("//", StringComparison.Ordinal))
        {
            // A newer request replaces one that has not been taken yet, so only the latest path is
            // kept.
            pending = path;
            Requested?.Invoke();
        }
    }

    /// <summary>Takes the queued path, if any, so it is navigated to once.</summary>
    public string? TakePending()
    {
        // Returns null when nothing was queued or the path was already taken.
        var path = pending;
        pending = null;
        return path;
    }
}
