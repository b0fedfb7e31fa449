namespace TriMesh.Core
{
    /// <summary>What changed about the known shades: the list itself or a level.</summary>
    public enum KnownShadesChange { List, Level }
}
