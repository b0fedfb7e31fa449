namespace TriMesh.Core
{
    /// <summary>Whether a device is reachable.</summary>
    public enum Availability
    {
        /// <summary>
        /// Unknown is 0, so a default value reads as neither online nor offline.
        /// </summary>
        Unknown = 0,
        Online = 1,
        Offline = 2
    }
}
