namespace TriMesh.Core
{
    /// <summary>How the hub's certificate is checked.</summary>
    public enum CertificateCheck
    {
        /// <summary>
        /// SiCertificate is 0, so an unset value means SiCertificate, not Off.
        /// </summary>
        SiCertificate = 0,
        Off = 1
    }
}
