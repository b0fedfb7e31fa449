namespace TriMesh.Core
{
    /// <summary>
    /// Only two levels are here. CrestronLog adds Warn, Loud and Error outside this interface.
    /// </summary>
    public interface ILog
    {
        /// <summary>Routine connecting, discovering and firmware narration.</summary>
        void Say(string text);
        /// <summary>Debug output, including carrier traffic.</summary>
        void Debug(string text);
    }
}
