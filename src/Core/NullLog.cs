namespace TriMesh.Core
{
    /// <summary>For tests, and as the default when a caller has nothing better to offer.</summary>
    public sealed class NullLog : ILog
    {
        /// <summary>
        /// Discards everything, so callers can log without checking for null.
        /// </summary>
        public void Say(string text) { }
        public void Debug(string text) { }
    }
}
