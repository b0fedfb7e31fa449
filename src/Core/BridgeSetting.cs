namespace TriMesh.Core
{
    /// <summary>A bridge connection setting.</summary>
    public enum BridgeSetting
    {
        /// <summary>
        /// None is 0, the value of an unset setting.
        /// </summary>
        None = 0,
        Address = 1,
        Token = 2,
        CertificateCheck = 3
    }
}
