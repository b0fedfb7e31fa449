using System;

namespace TriMesh.Core
{
    /// <summary>Timers and the current time, behind an interface.</summary>
    public interface IScheduler
    {
        /// <summary>The current time.</summary>
        DateTime UtcNow { get; }

        /// <summary>Runs the action after <paramref name="delay"/>; dispose the returned handle to cancel it.</summary>
        IDisposable Schedule(TimeSpan delay, Action action);
    }
}
