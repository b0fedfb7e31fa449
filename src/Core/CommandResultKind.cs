namespace TriMesh.Core
{
    /// <summary>The outcome of a command sent to the hub.</summary>
    public enum CommandResultKind
    {
        /// <summary>
        /// Accepted is 0, so a default result reads as Accepted, not AssumedAccepted.
        /// </summary>
        Accepted = 0,
        AssumedAccepted = 1,
        Refused = 2,
        NotConnected = 3,
        ConnectionLost = 4
    }
}
