/*
 * Reads just enough of an X.509 certificate in DER form for the policy checks. It extracts the
 * signed TBS bytes, signature type and signature, raw issuer and subject names, validity dates,
 * DNS alternative names and the CA flag. Parse checks the three-part outer sequence, then takes
 * the TBS fields by position, allowing for the optional version field. Any malformed structure
 * throws FormatException, and the policy turns that into a refusal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TriMesh.Core
{
    internal sealed class ParsedCertificate
    {
        private const string SubjectAltNameOid = "2.5.29.17";
        private const string BasicConstraintsOid = "2.5.29.19";

        private const int BooleanTag = 0x01;
        private const int BitStringTag = 0x03;
        private const int OctetStringTag = 0x04;
        private const int UtcTimeTag = 0x17;
        private const int GeneralizedTimeTag = 0x18;
        private const int SequenceTag = 0x30;
        /// <summary>
        /// 0x82 is context tag [2], the dNSName choice of a general name. 0xA0 and 0xA3 are the
        /// explicit [0] version and [3] extensions wrappers.
        /// </summary>
        private const int DnsNameTag = 0x82;
        private const int VersionTag = 0xA0;
        private const int ExtensionsTag = 0xA3;

        private ParsedCertificate()
        {
            DnsNames = new List<string>();
        }

        public byte[] Raw { get; private set; }

        public byte[] TbsBytes { get; private set; }

        public string SignatureOid { get; private set; }

        public byte[] Signature { get; private set; }

        public byte[] IssuerName { get; private set; }

        public byte[] SubjectName { get; private set; }

        public DateTime NotBeforeUtc { get; private set; }

        public DateTime NotAfterUtc { get; private set; }

        public List<string> DnsNames { get; private set; }

        public bool IsCertificateAuthority { get; private set; }

        public static ParsedCertificate Parse(byte[] der)
        {
            if (der == null || der.Length == 0) throw new FormatException("empty certificate");

            ParsedCertificate result = new ParsedCertificate();
            // A copy is kept so later changes to the caller's array can't alter Raw.
            result.Raw = (byte[])der.Clone();

            DerElement outer = Der.Read(der, 0, der.Length);
            if (outer.Tag != SequenceTag) throw new FormatException("not a certificate");

            List<DerElement> parts = Der.Children(der, outer);
            if (parts.Count != 3)
                throw new FormatException("certificate has " + parts.Count.ToString() + " parts, expected 3");

            DerElement tbs = parts[0];
            DerElement algorithm = parts[1];
            DerElement signature = parts[2];
            if (tbs.Tag != SequenceTag || algorithm.Tag != SequenceTag || signature.Tag != BitStringTag)
                throw new FormatException("certificate parts are not in the expected form");

            // The element is taken whole, with tag and length, because that is what the signature
            // covers.
            result.TbsBytes = Der.Whole(der, tbs);

            List<DerElement> algorithmParts = Der.Children(der, algorithm);
            if (algorithmParts.Count == 0) throw new FormatException("certificate has no signature type");
            result.SignatureOid = Der.ReadOid(der, algorithmParts[0]);

            // The first content byte of a BIT STRING counts unused trailing bits; only 0 is
            // accepted, and the signature starts after it.
            if (signature.Length < 1 || der[signature.ContentStart] != 0)
                throw new FormatException("certificate signature is not whole bytes");
            result.Signature = Der.Slice(der, signature.ContentStart + 1, signature.End);

            List<DerElement> fields = Der.Children(der, tbs);
            int index = 0;
            // A leading [0] version field is optional, so the position index starts at 1 when it
            // is present.
            if (fields.Count > 0 && fields[0].Tag == VersionTag) index++;
            // Six fields must follow: serial, signature algorithm, issuer, validity, subject and
            // public key.
            if (fields.Count < index + 6) throw new FormatException("certificate is missing fields");

            index++; // serial number
            index++; // signature algorithm
            result.IssuerName = Der.Whole(der, fields[index++]);
            DerElement validity = fields[index++];
            result.SubjectName = Der.Whole(der, fields[index++]);
            index++; // public key

            ReadValidity(der, validity, result);

            // Any later fields are scanned, and only the [3] extensions wrapper is read.
            for (; index < fields.Count; index++)
            {
                if (fields[index].Tag == ExtensionsTag) ReadExtensions(der, fields[index], result);
            }
            return result;
        }

        private static void ReadValidity(byte[] der, DerElement validity, ParsedCertificate result)
        {
            List<DerElement> times = Der.Children(der, validity);
            if (times.Count != 2) throw new FormatException("certificate validity is not in the expected form");

            result.NotBeforeUtc = ReadTime(der, times[0]);
            result.NotAfterUtc = ReadTime(der, times[1]);
        }

        private static DateTime ReadTime(byte[] der, DerElement e)
        {
            string text = Encoding.ASCII.GetString(der, e.ContentStart, e.Length);

            string format;
            // Only the forms with seconds and a trailing Z are accepted; offsets or missing
            // seconds fail the parse.
            if (e.Tag == UtcTimeTag) format = "yyMMddHHmmss'Z'";
            else if (e.Tag == GeneralizedTimeTag) format = "yyyyMMddHHmmss'Z'";
            else throw new FormatException("certificate date is not in a known form");

            DateTime parsed;
            if (!DateTime.TryParseExact(text, format, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed))
                throw new FormatException("certificate date could not be read");

            // A UTCTime year is remapped by its own rule rather than the calendar's cutoff: 50–99
            // become 19xx and 00–49 become 20xx. For example, "491231235959Z" gives 2049 and
            // "500101000000Z" gives 1950.
            if (e.Tag == UtcTimeTag)
            {
                int twoDigitYear = int.Parse(text.Substring(0, 2), CultureInfo.InvariantCulture);
                int year = twoDigitYear >= 50 ? 1900 + twoDigitYear : 2000 + twoDigitYear;
                parsed = new DateTime(year, parsed.Month, parsed.Day, parsed.Hour, parsed.Minute, parsed.Second, DateTimeKind.Utc);
            }
            return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
        }

        private static void ReadExtensions(byte[] der, DerElement wrapper, ParsedCertificate result)
        {
            List<DerElement> inner = Der.Children(der, wrapper);
            // The [3] wrapper must hold exactly one SEQUENCE of extensions.
            if (inner.Count != 1 || inner[0].Tag != SequenceTag)
                throw new FormatException("certificate extensions are not in the expected form");

            foreach (DerElement extension in Der.Children(der, inner[0]))
            {
                List<DerElement> parts = Der.Children(der, extension);
                if (parts.Count < 2) continue;

                string oid = Der.ReadOid(der, parts[0]);
                // The value is taken as the last part, so an optional critical BOOLEAN in between
                // is skipped.
                DerElement value = parts[parts.Count - 1];
                if (value.Tag != OctetStringTag) continue;

                if (oid == SubjectAltNameOid) ReadAltNames(der, value, result);
                else if (oid == BasicConstraintsOid) ReadBasicConstraints(der, value, result);
            }
        }

        private static void ReadAltNames(byte[] der, DerElement octets, ParsedCertificate result)
        {
            // The OCTET STRING content is itself DER and is read in place between its content
            // start and end.
            DerElement names = Der.Read(der, octets.ContentStart, octets.End);
            if (names.Tag != SequenceTag) return;

            foreach (DerElement name in Der.Children(der, names))
            {
                // Only DNS entries are kept, decoded as ASCII; other name kinds are skipped.
                if (name.Tag == DnsNameTag)
                    result.DnsNames.Add(Encoding.ASCII.GetString(der, name.ContentStart, name.Length));
            }
        }

        private static void ReadBasicConstraints(byte[] der, DerElement octets, ParsedCertificate result)
        {
            DerElement constraints = Der.Read(der, octets.ContentStart, octets.End);
            if (constraints.Tag != SequenceTag) return;

            List<DerElement> parts = Der.Children(der, constraints);
            // The CA flag is read only when the first element is a one-byte BOOLEAN; otherwise
            // IsCertificateAuthority stays false.
            if (parts.Count > 0 && parts[0].Tag == BooleanTag && parts[0].Length == 1)
                result.IsCertificateAuthority = der[parts[0].ContentStart] != 0;
        }
    }
}
