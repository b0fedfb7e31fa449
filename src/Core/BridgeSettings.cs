/*
 * Holds the user-entered connection settings; new instances default to checking the bridge
 * certificate.
 */
namespace TriMesh.Core
{
    public sealed class BridgeSettings
    {
        public BridgeSettings()
        {
            CertificateCheck = CertificateCheck.SiCertificate;
        }

        public string Address { get; set; }

        public string Token { get; set; }

        public CertificateCheck CertificateCheck { get; set; }

        internal BridgeSettings Clone()
        {
            // A shallow copy is enough here because the properties are strings and an enum.
            return (BridgeSettings)MemberwiseClone();
        }

        /// <summary>
        /// Values are compared after trimming, with null treated as empty, so a null token and "  "
        /// count as the same connection.
        /// </summary>
        internal bool SameConnectionAs(BridgeSettings other)
        {
            return other != null
                && Trim(Address) == Trim(other.Address)
                && Trim(Token) == Trim(other.Token)
                && CertificateCheck == other.CertificateCheck;
        }

        internal static string Trim(string s)
        {
            return s != null ? s.Trim() : "";
        }
    }
}
