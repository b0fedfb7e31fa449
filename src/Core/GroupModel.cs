using System;
using System.Collections.Generic;

namespace TriMesh.Core {

    /// <summary>
    /// One radio's part of a group: the bridge's group id on that radio and the shades
    /// that answer to it there.
    /// </summary>
    public sealed class GroupTarget {

        /// <summary>
        /// Blank and repeated uids are dropped and the rest sorted ordinally, so targets built from
        /// the same shades in any order hold equal Members.
        /// </summary>
        public GroupTarget(string protocol, string groupId, IEnumerable<string> members) {
            Protocol = protocol ?? "";
            GroupId = groupId ?? "";
            List<string> uids = new List<string>();
            if (members != null) {
                foreach (string uid in members) {
                    if (!String.IsNullOrEmpty(uid) && !uids.Contains(uid)) {
                        uids.Add(uid);
                    }
                }
            }
            uids.Sort(new Comparison<string>(String.CompareOrdinal));
            Members = uids.AsReadOnly();
        }

        /// <summary>Which radio the group's id is native to: "zigbee", "synergy", "sdn"
        /// or "siip".</summary>
        public string Protocol { get; private set; }

        /// <summary>The bridge's own group id on that radio.</summary>
        public string GroupId { get; private set; }

        /// <summary>Every uid of the group's members on this protocol, ascending.</summary>
        public IList<string> Members { get; private set; }
    }

    /// <summary>
    /// A shade group this program drives, mirrored from the bridge's own group state.
    ///
    /// A group is the set of bridge groups that share one key, so a group that straddles
    /// two radios is one group; see <see cref="BridgeGroups.KeyFor"/>.
    /// </summary>
    public sealed class GroupInfo {

        /// <summary>
        /// Holds the same uids as Members, so Has needs no list search.
        /// </summary>
        private readonly HashSet<string> memberSet;

        public GroupInfo(string key, string name, IEnumerable<GroupTarget> targets) {
            if (String.IsNullOrEmpty(key)) {
                throw new ArgumentException("a group needs its key");
            }
            Key = key;
            Name = String.IsNullOrEmpty(name) ? key : name;
            // Null targets are skipped, and a uid in two targets appears only once in Members.
            List<GroupTarget> sorted = new List<GroupTarget>();
            List<string> all = new List<string>();
            memberSet = new HashSet<string>(StringComparer.Ordinal);
            if (targets != null) {
                foreach (GroupTarget target in targets) {
                    if (target == null) {
                        continue;
                    }
                    sorted.Add(target);
                    foreach (string uid in target.Members) {
                        if (memberSet.Add(uid)) {
                            all.Add(uid);
                        }
                    }
                }
            }
            // Sorting by protocol, then group id, both ordinally, gives Targets one order whatever
            // order the caller used.
            sorted.Sort(delegate(GroupTarget a, GroupTarget b) {
                int protocol = string.CompareOrdinal(a.Protocol, b.Protocol);
                return protocol != 0 ? protocol : string.CompareOrdinal(a.GroupId, b.GroupId);
            });
            all.Sort(new Comparison<string>(String.CompareOrdinal));
            Targets = sorted.AsReadOnly();
            Members = all.AsReadOnly();
        }

        /// <summary>Stable identity across refreshes.</summary>
        public string Key { get; private set; }

        /// <summary>The shared name, which is what the button says.</summary>
        public string Name { get; private set; }

        /// <summary>One entry per radio the group answers on, in protocol order.</summary>
        public IList<GroupTarget> Targets { get; private set; }

        /// <summary>Every uid the group drives, in ascending order.</summary>
        public IList<string> Members { get; private set; }

        /// <summary>True when the uid is in the group.</summary>
        public bool Has(string uid) {
            return uid != null && memberSet.Contains(uid);
        }
    }

    /// <summary>
    /// A bridge group this program does NOT drive because it is not purely shades.
    /// Surfaced rather than mixed: commanding mixed hardware from one group button is the
    /// wrong behaviour, but silently dropping it would leave the room hunting for a group
    /// that is not there.
    /// </summary>
    public sealed class LeftOutGroup {

        /// <summary>
        /// others must be non-null. With one entry the messages use the singular.
        /// </summary>
        internal LeftOutGroup(string key, string name, IList<string> others) {
            Key = key;
            Name = name;
            Others = others;
            string them = others.Count == 1 ? "it" : "them";
            string list = String.Join(", ", new List<string>(others).ToArray());
            Log = "The bridge group \"" + name + "\" is not shown: besides shades it holds "
                  + list + ". A group here must hold only shades.";
            Status = "This group also holds " + list + ", which " + (others.Count == 1 ? "is" : "are")
                     + " not a shade, so it is not moved from here. Take " + them + " out of the group on the bridge.";
        }

        public string Key { get; private set; }
        public string Name { get; private set; }
        public IList<string> Others { get; private set; }
        public string Log { get; private set; }
        public string Status { get; private set; }
    }

    /// <summary>The shade groups this program can drive, built from the bridge's devices.</summary>
    public static class BridgeGroups {

        /// <summary>Group keys that address a wired slot carry this.
        ///
        /// A slot is an address rather than a name, so the key is built from the address;
        /// on its own the key says nothing about radio.</summary>
        public const string WiredKeyPrefix = "wired:";

        // Wired addresses that name no slot, or every motor at once: never a group button.
        private const string EmptySlot = "000000";
        private const string EveryMotor = "FFFFFF";

        // A synergy shade's slot is .forWB.<slot> with no group field, while an SI-IP
        // shade's is .forWB.<group>.<slot> with a real one. Two uids are the same group
        // exactly when their slots are, whatever their group fields say.
        private static readonly System.Text.RegularExpressions.Regex SlotAddress =
            new System.Text.RegularExpressions.Regex(@"^\.forWB\.[0-9A-F]\.([0-9A-F]{6})$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>
        /// Synergy's .forWB.&lt;slot&gt; has no group field, so ".forWB.ABCDEF" yields "ABCDEF".
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex PlainForWbAddress =
            new System.Text.RegularExpressions.Regex(@"^\.forWB\.([0-9A-F]{6})$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>
        /// An sdn group id of six bare hex digits is its own address.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex SdnAddress =
            new System.Text.RegularExpressions.Regex(@"^[0-9A-F]{6}$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>The address a wired group is reached at, in upper case, or null when
        /// <paramref name="groupId"/> is not a wired address on that radio. Two spellings
        /// that differ only in case or group field give the same address.</summary>
        public static string WiredAddress(string protocol, string groupId) {
            string raw = (groupId ?? "").Trim();
            System.Text.RegularExpressions.Match slot;
            // For siip and zigbee, ".forWB.1.abcdef" and ".forWB.2.ABCDEF" both give "ABCDEF". So
            // does synergy's ".forWB.ABCDEF", so all three end up under one key. Anything else, on
            // any protocol, gives null.
            if (protocol == "siip" || protocol == "zigbee") {
                slot = SlotAddress.Match(raw);
                if (slot.Success) {
                    return slot.Groups[1].Value.ToUpperInvariant();
                }
            }
            if (protocol == "synergy") {
                slot = PlainForWbAddress.Match(raw);
                if (slot.Success) {
                    return slot.Groups[1].Value.ToUpperInvariant();
                }
            }
            if (protocol == "sdn" && SdnAddress.IsMatch(raw)) {
                return raw.ToUpperInvariant();
            }
            return null;
        }

        /// <summary>The key a bridge group is held under.
        ///
        /// Two bridge groups reach the same key exactly when one button should drive them
        /// both: a wired group by its address, a zigbee group by its name, any other by its
        /// protocol and id.</summary>
        public static string KeyFor(string protocol, string groupId, string wiredAddress) {
            // A wired address outranks the protocol, so the same slot on two radios shares
            // "wired:ABCDEF".
            if (wiredAddress != null) {
                return WiredKeyPrefix + wiredAddress;
            }
            // Zigbee groups are keyed by name alone, so "@257:HALL" and "@300:HALL" share
            // "zigbee:HALL".
            if (protocol == "zigbee") {
                return "zigbee:" + NativeName(protocol, groupId);
            }
            return protocol + ":" + groupId;
        }

        /// <summary>The human name a group carries on its own radio.
        ///
        /// For zigbee that is the group-name part of the id, unescaped
        /// ("@257:HEADERS_PLACER" -> "HEADERS_PLACER"). Every other protocol answers to its
        /// id verbatim. <paramref name="groupId"/> may be null.</summary>
        public static string NativeName(string protocol, string groupId) {
            string raw = (groupId ?? "").Trim();
            if (protocol == "zigbee") {
                System.Text.RegularExpressions.Match m = ZigbeeGroup.Match(raw);
                if (m.Success) {
                    string tail;
                    // Uri.UnescapeDataString can throw on a malformed escape, and the raw tail is
                    // used then.
                    try {
                        tail = Uri.UnescapeDataString(m.Groups[2].Value).Trim();
                    } catch (Exception) {
                        tail = m.Groups[2].Value.Trim();
                    }
                    // An empty name after the colon falls back to the whole id.
                    if (tail.Length > 0) {
                        return tail;
                    }
                }
            }
            return raw;
        }

        /// <summary>
        /// Singleline lets the name part span a newline.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex ZigbeeGroup =
            new System.Text.RegularExpressions.Regex(@"^@(\d+):(.*)$",
                System.Text.RegularExpressions.RegexOptions.Singleline |
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        private sealed class TargetBuild {
            public string Protocol;
            public string GroupId;
            public string Address;
            public readonly List<string> Shades = new List<string>();
            public readonly List<string> Others = new List<string>();
        }

        private sealed class TileBuild {
            public string Key;
            public string Name;
            public string Protocol;
            public readonly List<TargetBuild> Targets = new List<TargetBuild>();
        }

        /// <summary>True for an id that names no group: blank, "null" or "undefined".</summary>
        private static bool IsBlank(string id) {
            // Case and surrounding spaces are ignored, so " NULL " is blank too.
            string trimmed = (id ?? "").Trim();
            return trimmed.Length == 0
                || string.Equals(trimmed, "null", StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "undefined", StringComparison.OrdinalIgnoreCase);
        }

        public static IList<GroupInfo> Find(IEnumerable<DeviceSnapshot> devices,
                                            ICollection<LeftOutGroup> leftOut) {
            // One entry per protocol-native group before any merging.
            Dictionary<string, TargetBuild> targetsByKey = new Dictionary<string, TargetBuild>(StringComparer.Ordinal);
            List<TargetBuild> targets = new List<TargetBuild>();
            if (devices != null) {
                foreach (DeviceSnapshot dev in devices) {
                    if (dev == null || dev.Type == "coordinator" || dev.Type == "gateway" || dev.IsDordavanBox) {
                        continue; // coordinators, gateways and the box are never group members here
                    }
                    foreach (string group in dev.Groups) {
                        if (IsBlank(group)) {
                            continue;
                        }
                        // An address that names no slot or every motor is never a shade button.
                        string wired = WiredAddress(dev.Protocol, group);
                        // The address is compared after upper-casing, so "ffffff" is skipped as
                        // well as "FFFFFF".
                        if (wired == EmptySlot || wired == EveryMotor) {
                            continue;
                        }
                        // The newline separator keeps protocol "ab" with group "c" apart from "a"
                        // with "bc". Ids are kept as spelt, so two spellings of one slot are
                        // separate targets here and merge only by key below.
                        string targetKey = dev.Protocol + "\n" + group;
                        TargetBuild target;
                        if (!targetsByKey.TryGetValue(targetKey, out target)) {
                            target = new TargetBuild();
                            target.Protocol = dev.Protocol;
                            target.GroupId = group;
                            target.Address = wired;
                            targetsByKey[targetKey] = target;
                            targets.Add(target);
                        }
                        // A motor that cannot move neither counts as a shade nor makes the group
                        // mixed; it is simply not listed. Any other hardware is recorded by its
                        // label.
                        if (dev.IsShade) {
                            target.Shades.Add(dev.Uid);
                        } else if (dev.Type != "motor") {
                            target.Others.Add(dev.Label);
                        }
                    }
                }
            }

            // One button per key, across radios.
            Dictionary<string, TileBuild> keyed = new Dictionary<string, TileBuild>(StringComparer.Ordinal);
            List<TileBuild> builds = new List<TileBuild>();
            foreach (TargetBuild target in targets) {
                string key = KeyFor(target.Protocol, target.GroupId, target.Address);
                TileBuild build;
                if (!keyed.TryGetValue(key, out build)) {
                    build = new TileBuild();
                    build.Key = key;
                    // The name, and the radio NameTwins appends, come from the first target seen
                    // under the key.
                    build.Name = target.Address != null
                        ? "Group " + target.Address
                        : NativeName(target.Protocol, target.GroupId);
                    build.Protocol = target.Protocol;
                    keyed[key] = build;
                    builds.Add(build);
                }
                build.Targets.Add(target);
            }

            List<TileBuild> retained = new List<TileBuild>();
            foreach (TileBuild build in builds) {
                List<string> foreign = new List<string>();
                bool hasShades = false;
                foreach (TargetBuild target in build.Targets) {
                    foreach (string label in target.Others) {
                        foreign.Add(label);
                    }
                    if (target.Shades.Count > 0) {
                        hasShades = true;
                    }
                }
                // A group with no shades is dropped without a LeftOutGroup, whatever else it
                // holds.
                if (!hasShades) {
                    continue;
                }
                if (foreign.Count > 0) {
                    // With leftOut null, mixed groups are dropped and leave no record.
                    if (leftOut != null) {
                        foreign.Sort(StringComparer.OrdinalIgnoreCase);
                        leftOut.Add(new LeftOutGroup(build.Key, build.Name, foreign.AsReadOnly()));
                    }
                    continue;
                }
                retained.Add(build);
            }
            // Twins are counted only among groups that will be shown, so a left-out group never
            // adds a radio suffix to another.
            NameTwins(retained);

            List<GroupInfo> groups = new List<GroupInfo>();
            foreach (TileBuild build in retained) {
                List<GroupTarget> targetInfos = new List<GroupTarget>();
                foreach (TargetBuild target in build.Targets) {
                    // A target with no shades adds nothing. In a shown group it can hold only
                    // motors that cannot move.
                    if (target.Shades.Count > 0) {
                        targetInfos.Add(new GroupTarget(target.Protocol, target.GroupId, target.Shades));
                    }
                }
                groups.Add(new GroupInfo(build.Key, build.Name, targetInfos));
            }
            groups.Sort(delegate(GroupInfo a, GroupInfo b) {
                // Names sort ignoring case, and the key breaks ties, so the order is the same on
                // every refresh.
                int byName = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
                return byName != 0 ? byName : string.CompareOrdinal(a.Key, b.Key);
            });
            return groups.AsReadOnly();
        }

        /// <summary>Appends the radio to the name of every group whose name another group
        /// shares. A group whose name does not repeat is left exactly as it is.</summary>
        private static void NameTwins(List<TileBuild> tiles) {
            // Counting ignores case, so "Hall" and "hall" both get a suffix. Example: two "Hall"
            // groups first seen on zigbee and sdn become "Hall (Zigbee)" and "Hall (SDN)".
            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (TileBuild build in tiles) {
                int seen;
                counts.TryGetValue(build.Name, out seen);
                counts[build.Name] = seen + 1;
            }
            foreach (TileBuild build in tiles) {
                if (counts[build.Name] >= 2) {
                    build.Name = build.Name + " (" + RadioName(build.Protocol) + ")";
                }
            }
        }

        /// <summary>
        /// An unrecognised protocol shows as given, and an empty one as "unknown radio".
        /// </summary>
        public static string RadioName(string protocol) {
            switch (protocol) {
            case "zigbee": return "Zigbee";
            case "synergy": return "Somfy PoE";
            case "siip": return "SI IP";
            case "sdn": return "SDN";
            default: return string.IsNullOrEmpty(protocol) ? "unknown radio" : protocol;
            }
        }
    }
}
