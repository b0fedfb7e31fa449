/*
 * Pulls prefixed API tokens out of free text and tidies what a user typed into a token field.
 * FindAll scans every occurrence of the prefix and keeps the run of letters, digits and
 * underscores after it. Clean trims the input and treats blank or mask-only input as no value. It
 * then returns the first token found, or the trimmed text unchanged.
 */
using System;
using System.Collections.Generic;

namespace TriMesh.Core
{
    public static class ApiToken
    {
        public const string Prefix = "siapi_";

        public static IList<string> FindAll(string text)
        {
            List<string> tokens = new List<string>();
            if (string.IsNullOrEmpty(text)) return tokens;

            // The next search starts just past the prefix, so an embedded prefix is found again.
            // For example, "siapi_abcsiapi_def" runs to the end with body "abcsiapi_def", is cut
            // at 3 to give "siapi_abc", and the next pass finds "siapi_def".
            for (int start = text.IndexOf(Prefix, StringComparison.Ordinal);
                 start >= 0;
                 start = text.IndexOf(Prefix, start + Prefix.Length, StringComparison.Ordinal))
            {
                int end = start + Prefix.Length;
                while (end < text.Length && IsTokenChar(text[end])) end++;

                string body = text.Substring(start + Prefix.Length, end - start - Prefix.Length);
                int nested = body.IndexOf(Prefix, StringComparison.Ordinal);
                if (nested >= 0) body = body.Substring(0, nested);

                // A prefix followed by a non-token character or the end of text gives an empty
                // body and is dropped.
                if (body.Length > 0) tokens.Add(Prefix + body);
            }
            return tokens;
        }

        public static string Clean(string typed)
        {
            if (typed == null) return null;

            string text = typed.Trim();
            // A display mask such as "••••" returns null, so the mask is never taken as the token
            // itself.
            if (text.Length == 0 || IsMaskPlaceholder(text)) return null;

            IList<string> found = FindAll(text);
            // If no prefixed token is present, the trimmed text is returned as typed.
            return found.Count > 0 ? found[0] : text;
        }

        private static bool IsMaskPlaceholder(string text)
        {
            foreach (char c in text)
            {
                if (c != '*' && c != '•' && c != '●') return false;
            }
            return true;
        }

        private static bool IsTokenChar(char c)
        {
            return (c >= 'a' && c <= 'z')
                || (c >= 'A' && c <= 'Z')
                || (c >= '0' && c <= '9')
                || c == '_';
        }
    }
}
