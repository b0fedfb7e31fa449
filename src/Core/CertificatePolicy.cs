/*
 * Decides whether a TLS certificate offered by the bridge is accepted. With checking off,
 * everything is accepted. Otherwise the leaf and pinned root are parsed and a chain is walked up
 * through the other offered certificates until one link is signed by the root. The leaf must also
 * carry a DNS name fitting the bridge pattern. Validity dates never cause a refusal; dates out of
 * range only add a note to an acceptance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace TriMesh.Core
{
    public sealed class CertificatePolicy
    {
        /// <summary>
        /// At most four links are tried, so the leaf plus up to three intermediates can reach the
        /// root; a fifth link gives the "chain is longer" refusal.
        /// </summary>
        private const int MaxChainLength = 4;

        /// <summary>
        /// Matches names such as "si-ip-bridge.local" or "si-ip-bridge-2.local", in any letter
        /// case.
        /// </summary>
        private static readonly Regex BridgeName = new Regex(
            "^si-ip-bridge(-[0-9]+)?\\.local$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private readonly byte[] pinnedRootDer;

        private CertificatePolicy(CertificateCheck mode, byte[] pinnedRootDer)
        {
            Mode = mode;
            this.pinnedRootDer = pinnedRootDer;
        }

        public CertificateCheck Mode { get; private set; }

        public static CertificatePolicy SiBridge()
        {
            return new CertificatePolicy(CertificateCheck.SiCertificate, SiRootCertificate.Der);
        }

        /// <summary>
        /// Checks against the given root's bytes instead of the built-in one, still in checking
        /// mode.
        /// </summary>
        public static CertificatePolicy PinnedTo(X509Certificate2 root)
        {
            if (root == null) throw new ArgumentNullException("root");
            return new CertificatePolicy(CertificateCheck.SiCertificate, root.RawData);
        }

        public static CertificatePolicy Off()
        {
            return new CertificatePolicy(CertificateCheck.Off, null);
        }

        public static CertificatePolicy For(CertificateCheck mode)
        {
            // Any mode other than Off gets the built-in root.
            return mode == CertificateCheck.Off ? Off() : SiBridge();
        }

        public CertificateVerdict Check(X509Certificate presented, IEnumerable<X509Certificate> others, DateTime utcNow)
        {
            if (Mode == CertificateCheck.Off)
                return CertificateVerdict.Accept("certificate check is off");
            if (presented == null)
                return CertificateVerdict.Refuse("the bridge did not send a certificate");

            ParsedCertificate leaf;
            ParsedCertificate root;
            // If either the leaf or the pinned root can't be parsed, the certificate is refused.
            try
            {
                leaf = ParsedCertificate.Parse(presented.GetRawCertData());
                root = ParsedCertificate.Parse(pinnedRootDer);
            }
            catch (Exception ex)
            {
                return CertificateVerdict.Refuse("the bridge's certificate could not be read (" + ex.Message + ")");
            }

            List<ParsedCertificate> candidates = new List<ParsedCertificate>();
            if (others != null)
            {
                // Null or unparseable extra certificates are skipped rather than failing the whole
                // check.
                foreach (X509Certificate other in others)
                {
                    if (other == null) continue;
                    try
                    {
                        candidates.Add(ParsedCertificate.Parse(other.GetRawCertData()));
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            string problem = ProveSignedByRoot(leaf, root, candidates);
            if (problem != null) return CertificateVerdict.Refuse(problem);

            if (!HasBridgeName(leaf))
                return CertificateVerdict.Refuse("the certificate is signed by DradeTra but does not carry a TriMesh bridge name (" + DescribeNames(leaf) + ")");

            return CertificateVerdict.Accept(DateNote(leaf, root, utcNow));
        }

        private static string ProveSignedByRoot(ParsedCertificate leaf, ParsedCertificate root, List<ParsedCertificate> candidates)
        {
            ParsedCertificate current = leaf;
            for (int step = 0; step < MaxChainLength; step++)
            {
                string problem;
                // A non-null problem means the signature type is unsupported, which ends the walk;
                // a plain false moves on to look for an intermediate issuer.
                if (SignedBy(current, root, out problem)) return null;
                if (problem != null) return problem;

                ParsedCertificate issuer = null;
                foreach (ParsedCertificate candidate in candidates)
                {
                    string ignored;
                    // A candidate must differ from the current certificate by reference and by
                    // bytes, be marked as a CA, and verify the current signature. This keeps a
                    // certificate from being its own issuer.
                    if (!ReferenceEquals(candidate, current)
                        && candidate.IsCertificateAuthority
                        && !Der.BytesEqual(candidate.Raw, current.Raw)
                        && SignedBy(current, candidate, out ignored))
                    {
                        issuer = candidate;
                        break;
                    }
                }

                if (issuer == null)
                    return "the bridge's certificate was not issued by DradeTra' certificate authority";
                current = issuer;
            }
            return "the bridge's certificate chain is longer than any SI bridge uses";
        }

        /// <summary>
        /// Only RSA PKCS#1 v1.5 signatures with SHA-256, SHA-384 or SHA-512 are checked. The issuer
        /// DER must equal the child's issuer name byte for byte before any signature work.
        /// </summary>
        private static bool SignedBy(ParsedCertificate child, ParsedCertificate issuer, out string problem)
        {
            problem = null;

            HashAlgorithmName hash;
            switch (child.SignatureOid)
            {
                case "1.2.840.113549.1.1.11":
                    hash = HashAlgorithmName.SHA256;
                    break;
                case "1.2.840.113549.1.1.12":
                    hash = HashAlgorithmName.SHA384;
                    break;
                case "1.2.840.113549.1.1.13":
                    hash = HashAlgorithmName.SHA512;
                    break;
                default:
                    problem = "the bridge's certificate uses a signature type this driver does not check (" + child.SignatureOid + ")";
                    return false;
            }

            if (!Der.BytesEqual(child.IssuerName, issuer.SubjectName)) return false;

            try
            {
                using (X509Certificate2 issuerCertificate = new X509Certificate2(issuer.Raw))
                using (RSA key = issuerCertificate.GetRSAPublicKey())
                {
                    if (key == null) return false;
                    // The signature covers the complete to-be-signed element, tag and length
                    // included. A missing RSA key or a CryptographicException counts as not
                    // signed.
                    return key.VerifyData(child.TbsBytes, child.Signature, hash, RSASignaturePadding.Pkcs1);
                }
            }
            catch (CryptographicException)
            {
                return false;
            }
        }

        private static bool HasBridgeName(ParsedCertificate cert)
        {
            foreach (string name in cert.DnsNames)
            {
                if (BridgeName.IsMatch(name)) return true;
            }
            return false;
        }

        private static string DescribeNames(ParsedCertificate cert)
        {
            if (cert.DnsNames.Count == 0) return "it names no devices";
            return "it names " + string.Join(", ", cert.DnsNames.ToArray());
        }

        private static string DateNote(ParsedCertificate leaf, ParsedCertificate root, DateTime utcNow)
        {
            List<string> problems = new List<string>();
            AddDateProblem(problems, "the bridge's certificate", leaf, utcNow);
            AddDateProblem(problems, "SI's certificate authority", root, utcNow);
            if (problems.Count == 0) return null;
            // Several date problems are joined with "; " and followed by a request to check the
            // clock.
            return string.Join("; ", problems.ToArray()) + ". Accepted anyway: check this processor's date and time.";
        }

        private static void AddDateProblem(List<string> problems, string what, ParsedCertificate cert, DateTime utcNow)
        {
            // Both bounds are inclusive, so a clock reading exactly NotAfterUtc adds no note.
            if (utcNow < cert.NotBeforeUtc || utcNow > cert.NotAfterUtc)
            {
                problems.Add(string.Format(
                    CultureInfo.InvariantCulture,
                    "{0} is valid {1:yyyy-MM-dd} to {2:yyyy-MM-dd} but this processor's clock reads {3:yyyy-MM-dd}",
                    what, cert.NotBeforeUtc, cert.NotAfterUtc, utcNow));
            }
        }
    }
}
