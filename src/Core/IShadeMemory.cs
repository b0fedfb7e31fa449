namespace TriMesh.Core
{
    /// <summary>Last known level per shade.</summary>
    public interface IShadeMemory
    {
        /// <summary>The last level remembered for the shade, or null if unknown.</summary>
        int? Recall(string uid);

        /// <summary>Records the shade's current level for later recall.</summary>
        void Remember(string uid, int level);
    }
}
