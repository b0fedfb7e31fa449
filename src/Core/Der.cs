using System;
using System.Collections.Generic;

namespace TriMesh.Core {

    // Just enough ASN.1/DER to take a certificate apart without a certificate library.
    // Everything here is bounds-checked against the buffer it was given: the bytes come off a
    // socket, and a malformed one must read as an exception the caller can log, not as an
    // index error that faults a 3 Series program.

    internal struct DerElement {
        /// <summary>
        /// Read refuses long-form tags, so one byte always holds the tag.
        /// </summary>
        public byte Tag;
        public int Start;          // first byte of the encoding, tag included
        public int ContentStart;   // first byte of the value
        public int Length;         // length of the value
        /// <summary>
        /// One past the last value byte. Read guarantees it lies within the limit and did not
        /// overflow.
        /// </summary>
        public int End { get { return ContentStart + Length; } }
        /// <summary>
        /// Bit 0x20 marks a constructed encoding, and Sequence 0x30 has it set.
        /// </summary>
        public bool IsConstructed { get { return (Tag & 0x20) != 0; } }
    }

    internal static class Der {
        public const byte Boolean = 0x01;
        public const byte Integer = 0x02;
        public const byte BitString = 0x03;
        public const byte OctetString = 0x04;
        public const byte Oid = 0x06;
        public const byte Sequence = 0x30;   // SEQUENCE, constructed

        /// <summary>Reads one element starting at <paramref name="offset"/>, never past
        /// <paramref name="limit"/>. Lengths are 7-bit or up to four octets; anything longer is
        /// refused rather than trusted.</summary>
        public static DerElement Read(byte[] data, int offset, int limit) {
            // limit must not exceed data.Length, because indexes are checked only against limit.
            // The tag and the first length byte are the least any element needs.
            if (offset + 2 > limit) {
                throw new FormatException("certificate data ends early");
            }
            DerElement e = default(DerElement);
            e.Start = offset;
            e.Tag = data[offset];
            // Low five bits all set mean the tag number continues in later bytes.
            if ((e.Tag & 0x1F) == 0x1F) {
                throw new FormatException("certificate uses a long-form tag");
            }
            int p = offset + 1;
            int first = data[p++];
            int length;
            if (first < 0x80) {
                length = first;
            } else {
                int octets = first & 0x7F;
                // Zero octets is the indefinite length, which DER forbids. More than four cannot
                // fit an int.
                if (octets == 0 || octets > 4) {
                    throw new FormatException("certificate uses an unsupported length form");
                }
                if (p + octets > limit) {
                    throw new FormatException("certificate data ends early");
                }
                length = 0;
                for (int i = 0; i < octets; i++) {
                    length = (length << 8) | data[p++];
                }
                // Four octets with the top bit set overflow into a negative int: 0x84 0x80 0x00
                // 0x00 0x00 reads as int.MinValue.
                if (length < 0) {
                    throw new FormatException("certificate length out of range");
                }
            }
            e.ContentStart = p;
            e.Length = length;
            // End < p catches ContentStart + Length overflowing past int.MaxValue.
            if (e.End > limit || e.End < p) {
                throw new FormatException("certificate data ends early");
            }
            return e;
        }

        /// <summary>Walks the child elements of a constructed element.</summary>
        public static List<DerElement> Children(byte[] data, DerElement parent) {
            List<DerElement> children = new List<DerElement>();
            int offset = parent.ContentStart;
            while (offset < parent.End) {
                // Each child is bounded by the parent's End, so a child claiming more than its
                // parent holds throws instead of reading on.
                DerElement child = Read(data, offset, parent.End);
                children.Add(child);
                offset = child.End;
            }
            return children;
        }

        public static byte[] Slice(byte[] data, int start, int end) {
            byte[] output = new byte[end - start];
            Buffer.BlockCopy(data, start, output, 0, output.Length);
            return output;
        }

        /// <summary>The encoding of the element, tag and all: what an algorithm identifier is
        /// matched by, and what a certificate's signature is over.</summary>
        public static byte[] Whole(byte[] data, DerElement e) {
            return Slice(data, e.Start, e.End);
        }

        /// <summary>The value of the element, for comparing OIDs or BIT STRING contents.</summary>
        public static byte[] Content(byte[] data, DerElement e) {
            return Slice(data, e.ContentStart, e.End);
        }

        /// <summary>Renders an OBJECT IDENTIFIER in dotted-decimal form, e.g. "1.2.840.113549.1.1.11".</summary>
        public static string ReadOid(byte[] data, DerElement e) {
            if (e.Tag != Oid || e.Length == 0) {
                throw new FormatException("expected an object identifier");
            }
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            int p = e.ContentStart;
            long value = 0;
            bool first = false;
            while (p < e.End) {
                byte b = data[p++];
                value = (value << 7) | (b & 0x7F);
                if ((b & 0x80) != 0) {
                    // Keeping value under 2^56 means the next 7-bit shift stays below 2^63 and
                    // never overflows the long.
                    if (value >= (1L << 56)) {
                        throw new FormatException("object identifier out of range");
                    }
                    continue;
                }
                if (!first) {
                    // The first subidentifier packs the first two arcs: 42 gives "1.2". Anything
                    // from 80 up starts with 2, so 100 gives "2.20".
                    long top = value < 80 ? value / 40 : 2;
                    long rest = value - top * 40;
                    sb.Append(top).Append('.').Append(rest);
                    first = true;
                } else {
                    sb.Append('.').Append(value);
                }
                value = 0;
            }
            return sb.ToString();
        }

        public static bool BytesEqual(byte[] a, byte[] b) {
            if (a == null || b == null || a.Length != b.Length) {
                return false;
            }
            for (int i = 0; i < a.Length; i++) {
                if (a[i] != b[i]) {
                    return false;
                }
            }
            return true;
        }
    }
}
