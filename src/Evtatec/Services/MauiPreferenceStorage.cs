using Evtatec.Shared.Services;

namespace Evtatec.Services;

/// <summary>Maui (essentials) key-value preference storage.</summary>
public sealed class MauiPreferenceStorage : IPreferenceStorage
{
    /// <summary>Load a value.</summary>
    /// <param name="key">Preference key.</param>
    /// <returns>Value.</returns>
    public Task<string?> GetAsync(string key) => Task.FromResult(Preferences.Default.Get<string?>(key, null));

    /// <summary>Store a value.</summary>
    /// <param name="key">Preference key.</param>
    /// <param name="value">Value.</param>
    public Task SetAsync(string key, string value)
    {
        // Preferences writes synchronously; the completed task only satisfies the asynchronous
        // interface. Missing keys read back as null.
        Preferences.Default.Set(key, value);
        return Task.CompletedTask;
    }
}
