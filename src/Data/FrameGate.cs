namespace RalriTor.Data;
using System.Collections.Generic;
using System.Threading.Tasks;

/// <summary>
/// Lets off-thread async code wait until a frame has actually reached the screen, without polling or sleeping.
/// </summary>
public sealed class FrameGate
{
    public static FrameGate Game { get; } = new();

    readonly object gate = new();

    readonly List<(long Frame, TaskCompletionSource<bool> Done)> waiters = new();

    long frame;

    /// <summary>
    /// Produces a task that waits out a full presented frame.
    /// It completes on the second <see cref="Tick"/> after the call, so the frame in progress when it was
    /// requested does not count.
    /// </summary>
    public Task NextPresented()
    {
        // Completed outside the lock in Tick, so continuations never run while the gate is held.
        TaskCompletionSource<bool> done = new();

        // A wait asked for at frame 5 is due at 7: Tick at 6 closes the frame in progress, Tick at
        // 7 closes a whole one.
        lock (gate)
            waiters.Add((frame + 2, done));

        return done.Task;
    }

    /// <summary>
    /// Advances the clock and releases whoever was waiting on a frame that is now fully presented.
    /// </summary>
    /// <remarks>
    /// Called once a frame. Released in the order they were added.
    /// </remarks>
    public void Tick()
    {
        // Stays null on the usual frame where nothing is due, so no list is allocated.
        List<TaskCompletionSource<bool>>? ready = null;

        lock (gate)
        {
            frame++;

            // walking down so removal does not shift what is left to look at
            for (int index = waiters.Count - 1; index >= 0; index--)
            {
                // Due frames are compared with "greater than", so a wait whose frame was passed is
                // still released on the next Tick.
                if (waiters[index].Frame > frame)
                    continue;

                (ready ??= new()).Add(waiters[index].Done);
                waiters.RemoveAt(index);
            }
        }

        if (ready is null)
            return;

        // The collection pass walked down, so walking down again restores the order the waits were
        // added in.
        for (int index = ready.Count - 1; index >= 0; index--)
            ready[index].TrySetResult(true);
    }

    /// <summary>
    /// The number of waits not yet released.
    /// </summary>
    public int Pending
    {
        get
        {
            // Read under the gate because Tick and NextPresented change the list from other
            // threads.
            lock (gate)
                return waiters.Count;
        }
    }
}
