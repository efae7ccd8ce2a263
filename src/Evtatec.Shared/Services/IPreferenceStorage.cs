namespace Evtatec.Shared.Services;

/// <summary>
/// Small per-device string storage for preferences the visitor has chosen.
/// localStorage on the web client, preferences on a device.
/// </summary>
public interface IPreferenceStorage
{
    /// <summary>
    /// Values are plain strings, so callers serialize anything else themselves.
    /// </summary>
    Task<string?> GetAsync(string key);
    Task SetAsync(string key, string value);
}
