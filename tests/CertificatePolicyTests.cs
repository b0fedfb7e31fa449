/*
 * Builds a throwaway RSA root and signs leaves, intermediates and a look-alike root with it, then
 * runs each one through CertificatePolicy pinned to that root at a fixed instant. Check wraps the
 * policy so every test shares one root and one clock. The tests read Trusted, Reason and Note off
 * the verdict to cover chain building, the bridge name in the subject alternative name, the
 * signature type and out-of-date certificates.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using TriMesh.Core;
using Xunit;

namespace TriMesh.Tests
{
    /// <summary>The SI certificate check, against a root and leaves the test makes.</summary>
    public class CertificatePolicyTests
    {
        /// <summary>
        /// A fixed instant, so every validity window is built relative to it and the clock note's
        /// text does not depend on the machine running the tests.
        /// </summary>
        private static readonly DateTime Now = new DateTime(2026, 12, 15, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Created once and shared by every test; Root is self-signed with this key, so it holds
        /// its private key and can sign leaves.
        /// </summary>
        private static readonly RSA RootKey = RSA.Create(2048);
        private static readonly X509Certificate2 Root = Authority("CN=Test Root", null, RootKey);

        private static X509Certificate2 Authority(string name, X509Certificate2 issuer, RSA key)
        {
            var request = new CertificateRequest(name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Marks the certificate as a critical certificate authority with no path length limit,
            // so chain building accepts it as an issuer.
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            // With no issuer the authority signs itself for five years back and ten ahead;
            // otherwise the issuer signs it for one year back and five ahead, inside the root's
            // window, and CopyWithPrivateKey attaches the key so it can sign leaves in turn.
            return issuer == null
                ? request.CreateSelfSigned(Now.AddYears(-5), Now.AddYears(10))
                : request.Create(issuer, Now.AddYears(-1), Now.AddYears(5), new byte[] { 7 }).CopyWithPrivateKey(key);
        }

        private static X509Certificate2 Leaf(X509Certificate2 issuer, string dnsName, DateTime notBefore, DateTime notAfter)
        {
            // Every leaf gets a fresh key and the same subject, so only the DNS name in the
            // subject alternative name tells the leaves apart.
            var request = new CertificateRequest("CN=bridge", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName(dnsName);
            request.CertificateExtensions.Add(names.Build());
            return request.Create(issuer, notBefore, notAfter, new byte[] { 9 });
        }

        /// <summary>
        /// others stands for the extra certificates the bridge sends with its leaf; with none, the
        /// chain must reach Root from the leaf alone.
        /// </summary>
        private static CertificateVerdict Check(X509Certificate2 leaf, params X509Certificate[] others)
        {
            return CertificatePolicy.PinnedTo(Root).Check(leaf, others, Now);
        }

        [Fact]
        public void Chain_ALeafReachesThePinnedRootDirectlyOrThroughAGivenAuthority()
        {
            // An upper-case name with a number after it is still accepted as a bridge name.
            CertificateVerdict direct = Check(Leaf(Root, "SI-IP-Bridge-2.local", Now.AddDays(-1), Now.AddYears(1)));
            Assert.True(direct.Trusted);
            Assert.Null(direct.Note);

            X509Certificate2 middle = Authority("CN=Test Intermediate", Root, RSA.Create(2048));
            X509Certificate2 leaf = Leaf(middle, "si-ip-bridge.local", Now.AddDays(-1), Now.AddYears(1));
            // The intermediate is found only when it is passed in others; the next assertion shows
            // that without it the leaf cannot be tied to the pinned root.
            Assert.True(Check(leaf, leaf, middle).Trusted);
            Assert.Contains("was not issued by DradeTra", Check(leaf).Reason);

            // Same subject as Root but a different key, so only the signature tells it apart, and
            // the leaf is refused even when this root is sent along.
            X509Certificate2 stranger = Authority("CN=Test Root", null, RSA.Create(2048));
            Assert.Contains("was not issued by DradeTra", Check(Leaf(stranger, "si-ip-bridge.local", Now.AddDays(-1), Now.AddYears(1)), stranger).Reason);
            Assert.Equal("the bridge did not send a certificate", Check(null).Reason);
            // The Off policy trusts anything, even a null leaf with null extras, whereas the
            // pinned policy refuses a missing certificate.
            Assert.True(CertificatePolicy.Off().Check(null, null, Now).Trusted);
        }

        [Fact]
        public void Name_OnlyABridgeNameIsTakenFromAProvedCertificate()
        {
            CertificateVerdict verdict = Check(Leaf(Root, "printer.local", Now.AddDays(-1), Now.AddYears(1)));
            Assert.False(verdict.Trusted);
            Assert.Contains("does not carry a TriMesh bridge name (it names printer.local)", verdict.Reason);
            // Extra labels after a bridge name make it no bridge name, so the match covers the
            // whole DNS name and not just its start.
            Assert.False(Check(Leaf(Root, "si-ip-bridge.local.evil", Now.AddDays(-1), Now.AddYears(1))).Trusted);
        }

        [Fact]
        public void SignatureType_OnlyRsaWithSha2IsChecked()
        {
            using (ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            {
                var request = new CertificateRequest("CN=bridge", key, HashAlgorithmName.SHA256);
                // Pinned to itself, this certificate leaves the chain with nothing to fault, so
                // only its ECDSA signature type can make the check fail.
                X509Certificate2 elliptic = request.CreateSelfSigned(Now.AddDays(-1), Now.AddYears(1));
                Assert.Contains("uses a signature type this driver does not check (1.2.840.10045.4.3.2)",
                    CertificatePolicy.PinnedTo(elliptic).Check(elliptic, null, Now).Reason);
            }
        }

        [Fact]
        public void Dates_AnOutOfDateCertificateIsTakenWithANoteAboutTheClock()
        {
            // Valid from three years to two years before Now: the verdict still trusts it and only
            // adds a note giving both the window and this clock's reading.
            CertificateVerdict verdict = Check(Leaf(Root, "si-ip-bridge.local", Now.AddYears(-3), Now.AddYears(-2)));
            Assert.True(verdict.Trusted);
            Assert.Contains("the bridge's certificate is valid 2023-12-15 to 2024-12-15 but this processor's clock reads 2026-12-15", verdict.Note);
        }
    }
}
