namespace Evtatec.Shared.Services;

/// <summary>
/// A null result means cancelled, so check it before parsing.
/// </summary>
public interface IFileOpener
{
    /// <returns>
    /// The chosen file's text, or null when the user cancels. Nothing is
    /// uploaded; the caller sends the text through the API like any request.
    /// </returns>
    Task<string?> PickTextAsync();
}
