/*
 * Immutable outcome of a certificate check: Accept sets Trusted with an optional Note and a null
 * Reason, while Refuse sets a Reason and a null Note.
 */
namespace TriMesh.Core
{
    public sealed class CertificateVerdict
    {
        private CertificateVerdict(bool trusted, string reason, string note)
        {
            Trusted = trusted;
            Reason = reason;
            Note = note;
        }

        public bool Trusted { get; private set; }

        /// <summary>
        /// Set only for refusals; accepted verdicts carry any date warnings in Note instead.
        /// </summary>
        public string Reason { get; private set; }

        public string Note { get; private set; }

        public static CertificateVerdict Accept(string note)
        {
            return new CertificateVerdict(true, null, note);
        }

        public static CertificateVerdict Refuse(string reason)
        {
            return new CertificateVerdict(false, reason, null);
        }
    }
}
