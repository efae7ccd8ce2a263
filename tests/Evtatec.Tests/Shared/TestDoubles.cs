/*
 * Test doubles for the preference store, the HTTP transport and the local notification host. Each
 * one keeps what it is given in public properties, so a test can set up answers beforehand and
 * inspect calls afterwards.
 */
using System.Net;
using Evtatec.Core.Notifications;
using Evtatec.Shared.Services;
using Evtatec.Shared.Services.Device;

namespace Evtatec.Tests.Shared;

/// <summary>Preferences held in memory, as the platform store would hold them.</summary>
public sealed class MemoryPreferences : IPreferenceStorage
{
    /// <summary>
    /// Public so tests can seed stored preferences before the code under test loads them.
    /// </summary>
    public Dictionary<string, string> Values { get; } = [];

    /// <summary>
    /// A missing key yields null.
    /// </summary>
    public Task<string?> GetAsync(string key) => Task.FromResult(Values.GetValueOrDefault(key));

    public Task SetAsync(string key, string value)
    {
        Values[key] = value;
        return Task.CompletedTask;
    }
}

/// <summary>Answers each request with what <see cref="Answer"/> gives, and keeps the request bodies.</summary>
public sealed class FakeHandler : HttpMessageHandler
{
    /// <summary>
    /// By default every request gets 204 No Content; tests swap this function to script other
    /// answers.
    /// </summary>
    public Func<HttpRequestMessage, HttpResponseMessage> Answer { get; set; } = _ => new HttpResponseMessage(HttpStatusCode.NoContent);

    public List<string> Bodies { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Requests without content are recorded as an empty string, so Bodies has one item per
        // request in the order sent.
        Bodies.Add(request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(cancellationToken));
        return Answer(request);
    }
}

/// <summary>The host's notification calls, recorded.</summary>
public sealed class FakeNotificationPlatform : ILocalNotificationPlatform
{
    /// <summary>
    /// Both the state query and the permission request return this value, so asking for permission
    /// never changes it.
    /// </summary>
    public PushState State { get; set; } = PushState.Enabled;

    /// <summary>
    /// Null until ScheduleAsync is first called; each later call replaces the whole plan.
    /// </summary>
    public IReadOnlyList<PlannedNotification>? Scheduled { get; private set; }

    public List<NotificationContent> Shown { get; } = [];

    public int MaxScheduled => 5;

    public Task<PushState> GetStateAsync() => Task.FromResult(State);

    public Task<PushState> RequestPermissionAsync() => Task.FromResult(State);

    public Task ScheduleAsync(IReadOnlyList<PlannedNotification> plan)
    {
        Scheduled = plan;
        return Task.CompletedTask;
    }

    public Task ShowAsync(NotificationContent content)
    {
        Shown.Add(content);
        return Task.CompletedTask;
    }
}
