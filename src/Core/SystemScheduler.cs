/*
 * Gives the real UTC clock and one-shot timers. Each Schedule call returns a OneShot handle that
 * runs its action at most once on a timer thread. Disposing the handle first stops the action from
 * running.
 */
using System;
using System.Threading;

namespace TriMesh.Core
{
    /// <summary>Real timers.</summary>
    public sealed class SystemScheduler : IScheduler
    {
        public DateTime UtcNow { get { return DateTime.UtcNow; } }

        public IDisposable Schedule(TimeSpan delay, Action action)
        {
            return new OneShot(delay, action);
        }

        private sealed class OneShot : IDisposable
        {
            private Timer timer;
            private Action action;
            private readonly object gate = new object();

            public OneShot(TimeSpan delay, Action action)
            {
                this.action = action;
                // The lock is held while the timer is created, so a zero-delay firing waits until
                // timer is assigned and Fire can then dispose it.
                lock (gate)
                {
                    // One firing, and nothing else: a negative delay fires at once rather than being
                    // rejected by the framework.
                    timer = new Timer(Fire, null, delay < TimeSpan.Zero ? TimeSpan.Zero : delay, Timeout.InfiniteTimeSpan);
                }
            }

            private void Fire(object state)
            {
                Action run;
                lock (gate)
                {
                    // Taking the action and nulling it under the lock ensures it runs at most
                    // once. It runs outside the lock so a thread calling Dispose is not held up
                    // for the action's length.
                    run = action;
                    action = null;
                    if (timer != null)
                    {
                        timer.Dispose();
                        timer = null;
                    }
                }
                if (run == null) return;
                try { run(); } catch (Exception) { /* nobody is on the timer thread to be told */ }
            }

            public void Dispose()
            {
                lock (gate)
                {
                    // This stops only an action that has not yet been taken. One already started
                    // by Fire keeps running.
                    action = null;
                    if (timer != null)
                    {
                        timer.Dispose();
                        timer = null;
                    }
                }
            }
        }
    }
}
