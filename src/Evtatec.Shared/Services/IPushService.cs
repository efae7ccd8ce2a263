using Evtatec.Core.Contracts;
using Microsoft.AspNetCore.Components;

namespace Evtatec.Shared.Services;

/// <summary>Whether notifications can reach this user here, as the settings show it.</summary>
public enum PushState
{
    /// <summary>This platform cannot show them.</summary>
    Unsupported,

    /// <summary>They are switched off, outside the app.</summary>
    Denied,

    /// <summary>They can be turned on.</summary>
    Available,

    /// <summary>They are on.</summary>
    Enabled,
}

/// <summary>Turns notifications on for this user and sends a test one.</summary>
public interface IPushService
{
    /// <summary>Whether enabling needs a button the platform itself binds, rather than a click handler.</summary>
    bool NeedsNativeButton { get; }

    /// <summary>
    /// Unsupported and Denied mean enabling cannot succeed from inside the app.
    /// </summary>
    Task<PushState> GetStateAsync();

    /// <summary>
    /// Returns the resulting state, which the settings show rather than assuming Enabled.
    /// </summary>
    Task<PushState> EnableAsync();

    /// <summary>Binds <paramref name="button"/> so that a click enables; <paramref name="onChanged"/> gets the new state and any problem.</summary>
    Task BindEnableButtonAsync(ElementReference button, Func<PushState, string?, Task> onChanged);

    /// <summary>
    /// Sends one test notification; the response carries how it went.
    /// </summary>
    Task<TestPushResponse> SendTestAsync();
}
