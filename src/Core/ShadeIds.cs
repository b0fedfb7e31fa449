using System.Globalization;
using System.Text;

namespace TriMesh.Core
{
    /// <summary>
    /// The identifiers the driver shows for things it knows about.
    /// </summary>
    public static class ShadeIds
    {
        /// <summary>
        /// Group identifiers begin with this word, so they cannot be confused with a shade's.
        /// </summary>
        public const string GroupPrefix = "group-";

        /// <summary>
        /// The group prefix followed by the key. Letters and digits are kept as they are; every other
        /// byte of the key's UTF-8 form is written as '-' and two hex digits.
        /// </summary>
        public static string ForGroup(string key)
        {
            // The capacity is only an estimate. Escapes take three characters per byte.
            StringBuilder id = new StringBuilder(GroupPrefix, GroupPrefix.Length + (key ?? "").Length * 2);
            foreach (byte b in Encoding.UTF8.GetBytes(key ?? ""))
            {
                // A UTF-8 byte of 0x80 or above never lands in the letter ranges, so non-ASCII is
                // always escaped. "Living Room" becomes "group-Living-20Room". A '-' in the key
                // becomes "-2D", so escapes cannot be confused with key text.
                char c = (char)b;
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'))
                {
                    id.Append(c);
                    continue;
                }
                id.Append('-').Append(b.ToString("X2", CultureInfo.InvariantCulture));
            }
            return id.ToString();
        }

        /// <summary>
        /// Turns a UID into a safe ID. Letters, digits and '-' are kept as they are, in whatever case
        /// the UID had; every other character is written as '_' and two hex digits per byte.
        /// </summary>
        public static string ForUid(string uid)
        {
            // Any non-empty UID that needs escaping yields at least "_" plus two hex digits, so a
            // bare "_" comes only from null or empty.
            if (string.IsNullOrEmpty(uid)) return "_";

            // The common case allocates nothing.
            StringBuilder id = null;
            for (int i = 0; i < uid.Length; i++)
            {
                char c = uid[i];
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-')
                {
                    if (id != null) id.Append(c);
                    continue;
                }

                if (id == null)
                {
                    // The clean prefix seen so far is copied in, with room for a few escapes.
                    id = new StringBuilder(uid, 0, i, uid.Length + 8);
                }

                // A full surrogate pair is encoded as one character, so U+1F600 becomes
                // _F0_9F_98_80.
                bool whole = char.IsHighSurrogate(c) && i + 1 < uid.Length && char.IsLowSurrogate(uid[i + 1]);

                string atom = whole ? uid.Substring(i, 2) : c.ToString();
                if (whole) i++;

                // UTF-8 would turn every lone surrogate into the same replacement bytes. Instead
                // its two UTF-16 bytes are written, high byte first, so U+D800 becomes _D8_00. A
                // space becomes _20.
                byte[] bytes = char.IsSurrogate(atom[0]) && !whole
                    ? new byte[] { (byte)(c >> 8), (byte)c }
                    : Encoding.UTF8.GetBytes(atom);

                foreach (byte b in bytes) id.Append('_').Append(b.ToString("X2", CultureInfo.InvariantCulture));
            }

            return id != null ? id.ToString() : uid;
        }
    }
}
