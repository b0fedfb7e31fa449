/*
 * Holds what a bridge reports about itself, set only inside the assembly, and turns it into a
 * one-line description.
 */
using System.Collections.Generic;

namespace TriMesh.Core
{
    public sealed class BridgeIdentity
    {
        public double? SchemaVersion { get; internal set; }

        public string BridgeVersion { get; internal set; }

        public string TokenName { get; internal set; }

        public string Hostname { get; internal set; }

        public string Describe()
        {
            List<string> parts = new List<string>();
            if (!string.IsNullOrEmpty(BridgeVersion)) parts.Add("firmware " + BridgeVersion);
            if (!string.IsNullOrEmpty(Hostname)) parts.Add(Hostname);
            if (!string.IsNullOrEmpty(TokenName)) parts.Add("token \"" + TokenName + "\"");

            // Empty fields are skipped. For example, version "1.4" and token name "home" give
            // firmware 1.4 - token "home"; with nothing set the text is "no details given".
            return parts.Count != 0 ? string.Join(" - ", parts.ToArray()) : "no details given";
        }
    }
}
