using NodaTime;

namespace Evtatec.Shared.Services;

/// <summary>One second-resolution clock, shared by every open counter, running only while the page is visible and someone is listening.</summary>
public sealed class TickService(IClock clock) : IAsyncDisposable
{
    private readonly IClock clock = clock;
    /// <summary>
    /// Guards listeners, running and active, so subscribing, unsubscribing and visibility changes
    /// cannot start two loops.
    /// </summary>
    private readonly object gate = new();
    private Action? listeners;
    private CancellationTokenSource? running;
    /// <summary>
    /// Starts true, so the first subscriber starts the loop without any call to SetActive.
    /// </summary>
    private bool active = true;

    /// <summary>The current instant, from the host's clock.</summary>
    public Instant Now => clock.GetCurrentInstant();

    /// <summary>Registers a listener; the loop starts with the first listener and stops with the last.</summary>
    public void Subscribe(Action listener)
    {
        lock (gate)
        {
            listeners += listener;
            EnsureRunning();
        }
    }

    /// <summary>Removes a listener, stopping the loop when none remain.</summary>
    public void Unsubscribe(Action listener)
    {
        lock (gate)
        {
            listeners -= listener;
            // Removing the last delegate leaves null, which is the signal to stop.
            if (listeners is null)
            {
                Stop();
            }
        }
    }

    /// <summary>Stops the loop while the page is in the background and restarts it on return, so a hidden tab does no periodic work.</summary>
    public void SetActive(bool isActive)
    {
        lock (gate)
        {
            active = isActive;
            if (active)
            {
                EnsureRunning();
            }
            else
            {
                Stop();
            }
        }

        // Runs outside the lock, so listeners never execute while gate is held.
        if (isActive)
        {
            // Re-render immediately instead of waiting up to a second for the next tick.
            listeners?.Invoke();
        }
    }

    public async ValueTask DisposeAsync()
    {
        CancellationTokenSource? cts;
        lock (gate)
        {
            // Swapped out under the lock and cancelled outside it, so the await never holds gate.
            cts = running;
            running = null;
            listeners = null;
        }

        if (cts is not null)
        {
            await cts.CancelAsync();
            cts.Dispose();
        }
    }

    private void EnsureRunning()
    {
        if (running is not null || !active || listeners is null)
        {
            return;
        }

        // Each run gets a new source, so a restart after Stop never reuses a cancelled token.
        running = new CancellationTokenSource();
        // Not awaited. RunAsync catches its own cancellation, so stopping it leaves no unobserved
        // exception.
        _ = RunAsync(running.Token);
    }

    private void Stop()
    {
        running?.Cancel();
        running?.Dispose();
        running = null;
    }

    // Sleeps to the next device second rather than polling every second, so the counts change as the second rolls over.
    private async Task RunAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // The delay is 1 to 1000 ms. At 12.300 s past the epoch, 12300 % 1000 = 300, so it
                // waits 700 ms and wakes at 13.000.
                await Task.Delay(1000 - (int)(clock.GetCurrentInstant().ToUnixTimeMilliseconds() % 1000), ct);
                listeners?.Invoke();
            }
        }
        catch (OperationCanceledException)
        {
            // Unsubscribed or the circuit closed.
        }
    }
}
