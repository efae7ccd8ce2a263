namespace Evtatec.Shared.Services;

/// <summary>
/// The whole content is passed as one string; nothing is streamed.
/// </summary>
public interface IFileSaver
{
    /// <remarks>Small files only; callers encode at the scale of a settings export.</remarks>
    Task SaveAsync(string fileName, string contentType, string content);
}
