using System;
using System.Collections.Generic;

namespace Dorvivo.Core;

/// <summary>
/// Decides what the process does after an exit — pure, so the decision can be tested without
/// spawning processes.
/// </summary>
public sealed class WatchdogPolicy
{
    readonly Queue<DateTimeOffset> _crashes = new();

    /// <summary>How far back rapid exits are remembered.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(2);

    /// <summary>
    /// What to do after an exit — <c>null</c> when the process should end with
    /// <paramref name="exitCode"/>, or how long to wait before respawning. A clean close is never
    /// respawned; crashes are counted so that repeated ones wait longer.
    /// </summary>
    public TimeSpan? OnExit(int exitCode, DateTimeOffset now)
    {
        if (exitCode == 0)
        {
            // A clean close — honour it.
            return null;
        }

        // Returns before the enqueue, so these exits never raise the count for later crashes.
        if (exitCode == 75)
        {
            // Not a crash: not counted, and no wait.
            return TimeSpan.Zero;
        }

        // The current crash is counted before pruning. A single crash therefore yields a count of
        // 1 and a 2-second wait.
        _crashes.Enqueue(now);
        // Pruning only from the front assumes calls arrive with non-decreasing now. An entry
        // exactly Window old is kept. For example, a fourth crash within two minutes waits 15
        // seconds, and a seventh waits 60.
        while (_crashes.Count > 0 && now - _crashes.Peek() > Window)
        {
            _crashes.Dequeue();
        }

        // The more crashes within the window, the longer the wait before respawning.
        return _crashes.Count switch
        {
            <= 3 => TimeSpan.FromSeconds(2),
            <= 6 => TimeSpan.FromSeconds(15),
            _ => TimeSpan.FromSeconds(60),
        };
    }
}
