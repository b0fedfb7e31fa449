using System;

namespace TriMesh.Core
{
    /// <summary>
    /// Work posted here runs strictly in order, one piece at a time.
    /// </summary>
    public interface IWorkQueue
    {
        /// <summary>
        /// Runs the action after everything posted before it, in order.
        /// </summary>
        void Post(Action work);
    }
}
