/*
 * Runs posted actions one after another in posting order, with at most one pool thread draining
 * the queue at a time. Post enqueues under the lock and starts a drain only when none is running.
 * Drain pulls items until the queue is empty. An exception from one action goes to onError and the
 * next action still runs.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace TriMesh.Core
{
    /// <summary>
    /// Runs posted actions one at a time, in order, on a pool thread.
    /// </summary>
    public sealed class SerialQueue : IWorkQueue
    {
        private readonly Action<Exception> onError;
        private readonly object gate = new object();
        private readonly Queue<Action> pending = new Queue<Action>();
        private bool running;

        public SerialQueue(Action<Exception> onError)
        {
            this.onError = onError;
        }

        public void Post(Action work)
        {
            lock (gate)
            {
                pending.Enqueue(work);
                // A drain is already active and will dequeue this item.
                if (running) return;
                running = true;
            }
            ThreadPool.QueueUserWorkItem(Drain);
        }

        private void Drain(object state)
        {
            while (true)
            {
                Action work;
                lock (gate)
                {
                    if (pending.Count == 0)
                    {
                        // Clearing running under the same lock as the empty check means a racing
                        // Post either finds running still set or starts a fresh drain.
                        running = false;
                        return;
                    }
                    work = pending.Dequeue();
                }

                try { work(); }
                catch (Exception e)
                {
                    if (onError != null)
                    {
                        try { onError(e); } catch (Exception) { }
                    }
                }
            }
        }
    }
}
