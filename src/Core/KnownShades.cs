using System;
using System.Collections.Generic;
using System.Globalization;

namespace TriMesh.Core
{
    /// <summary>
    /// What the driver remembers between runs: every shade's UID, name, room and last commanded
    /// level, and the groups that were found.
    ///
    /// The remembered level is the driver's own reckoning of where the shade is. It is not a
    /// reading taken back from the shade.
    ///
    /// Persisting is the caller's business. Save and Restore speak a small string and never touch
    /// the SDK. Every public member takes the one lock rather than relying on a single thread.
    /// </summary>
    public sealed class KnownShades : IShadeMemory
    {
        /// <summary>How many groups this will remember.</summary>
        public const int MaxGroups = 500;

        /// <summary>How many shades this will remember, so a remembering list cannot be abused.</summary>
        public const int MaxShades = 500;

        /// <summary>
        /// Restore drops a document whose "v" differs from this, so changing the saved form means
        /// changing this value and the reading together.
        /// </summary>
        private const int FormatVersion = 1;

        private readonly ILog log;
        private readonly object gate = new object();
        private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>(StringComparer.Ordinal);

        // Its own namespace, so a group and a shade that happen to share a key cannot collide.
        private readonly Dictionary<string, GroupEntry> groups = new Dictionary<string, GroupEntry>(StringComparer.Ordinal);

        public KnownShades(ILog log) { this.log = log ?? new NullLog(); }

        /// <summary>
        /// What was just learned or changed, so the driver can write it back out. Level means only a
        /// remembered level changed (where the shade is, not what it is called). Raised on whatever
        /// thread noted it.
        /// </summary>
        public event Action<KnownShadesChange> Changed;

        public static KnownShades Load(string saved, ILog log)
        {
            KnownShades list = new KnownShades(log);
            list.Restore(saved);
            return list;
        }

        /// <summary>
        /// The document is parsed outside the lock and swapped in under it, so readers never see a
        /// half-loaded list. A null or empty string clears everything. Changed is not raised.
        /// </summary>
        public void Restore(string saved)
        {
            Dictionary<string, Entry> read = new Dictionary<string, Entry>(StringComparer.Ordinal);
            Dictionary<string, GroupEntry> readGroups = new Dictionary<string, GroupEntry>(StringComparer.Ordinal);
            if (!string.IsNullOrEmpty(saved)) Read(saved, read, readGroups);

            lock (gate)
            {
                entries.Clear();
                foreach (KeyValuePair<string, Entry> pair in read) entries[pair.Key] = pair.Value;
                groups.Clear();
                foreach (KeyValuePair<string, GroupEntry> pair in readGroups) groups[pair.Key] = pair.Value;
            }
        }

        private void Read(string saved, Dictionary<string, Entry> into, Dictionary<string, GroupEntry> intoGroups)
        {
            object root;
            try
            {
                root = Json.Parse(saved);
            }
            catch (JsonFormatException e)
            {
                // An unreadable document is not an error for the caller. The list just starts
                // empty.
                log.Say("The saved list of shades could not be read (" + e.Message + "), so it starts empty. The bridge will fill it in.");
                return;
            }

            double? version = Json.AsNumber(Json.Select(root, "v"));
            List<object> shades = Json.AsArray(Json.Select(root, "shades"));
            // "v" is written as the int 1 and read back as the double 1.0. The lifted comparison
            // treats them as equal, and a missing "v" (null) counts as unequal.
            if (version != FormatVersion || shades == null)
            {
                log.Say("The saved list of shades is in a form this driver does not know, so it starts empty. The bridge will fill it in.");
                return;
            }

            // Cap it here rather than trusting whatever was stored.
            foreach (object item in shades)
            {
                string uid = Json.AsString(Json.Select(item, "uid"));
                // For a repeated UID the first entry wins. Entries past MaxShades are dropped
                // without a log line.
                if (string.IsNullOrEmpty(uid) || into.ContainsKey(uid) || into.Count >= MaxShades) continue;
                string label = Json.AsString(Json.Select(item, "label"));
                string room = Json.AsString(Json.Select(item, "room"));
                double? level = Json.AsNumber(Json.Select(item, "level"));
                // A stored level that is missing, not a number, or outside 0 to 100 becomes null.
                // The shade itself is kept.
                into[uid] = new Entry(uid, string.IsNullOrEmpty(label) ? uid : label, room ?? "", ValidLevel(level));
            }

            // A document without groups is one with no groups, not an unreadable one.
            List<object> savedGroups = Json.AsArray(Json.Select(root, "groups"));
            if (savedGroups == null) return;

            foreach (object item in savedGroups)
            {
                string key = Json.AsString(Json.Select(item, "key"));
                // Same rules as for shades: the first key wins, and extra groups past MaxGroups
                // are dropped.
                if (string.IsNullOrEmpty(key) || intoGroups.ContainsKey(key) || intoGroups.Count >= MaxGroups) continue;
                string name = Json.AsString(Json.Select(item, "name"));
                intoGroups[key] = new GroupEntry(key, string.IsNullOrEmpty(name) ? key : name);
            }
        }

        /// <summary>
        /// The output is sorted by UID and by key, so the same list always produces the same text.
        /// </summary>
        public string Save()
        {
            List<object> shades = new List<object>();
            foreach (Entry entry in All)
            {
                Dictionary<string, object> o = new Dictionary<string, object>
                {
                    { "uid", entry.Uid },
                    { "label", entry.Label },
                    { "room", entry.Room },
                };
                // A missing level is left out rather than written as null. Read turns a missing
                // level back into null.
                if (entry.Level.HasValue) o["level"] = entry.Level.Value;
                shades.Add(o);
            }
            Dictionary<string, object> root = new Dictionary<string, object>
            {
                { "v", FormatVersion },
                { "shades", shades },
            };

            // The element is left out when there are no groups at all.
            List<object> savedGroups = new List<object>();
            foreach (GroupEntry group in Groups)
                savedGroups.Add(new Dictionary<string, object> { { "key", group.Key }, { "name", group.Name } });
            // Read treats an absent "groups" as empty, so leaving it out still round-trips.
            if (savedGroups.Count > 0) root["groups"] = savedGroups;

            return Json.Write(root);
        }

        /// <summary>How many shades are remembered.</summary>
        public int Count
        {
            get { lock (gate) return entries.Count; }
        }

        /// <summary>
        /// Everything remembered, in a stable order: by UID, which does not change, rather than by
        /// name, which might.
        /// </summary>
        public IList<Entry> All
        {
            get
            {
                List<Entry> copy;
                // Only the copy is made under the lock. Entries are never altered after
                // construction (an update replaces the entry), so sharing them outside the lock is
                // fine.
                lock (gate) copy = new List<Entry>(entries.Values);
                copy.Sort((a, b) => string.CompareOrdinal(a.Uid, b.Uid));
                return copy.AsReadOnly();
            }
        }

        /// <summary>The remembered entry for a UID, or null.</summary>
        public Entry Find(string uid)
        {
            if (uid == null) return null;
            lock (gate) { Entry entry; return entries.TryGetValue(uid, out entry) ? entry : null; }
        }

        /// <summary>How many groups are remembered.</summary>
        public int GroupCount
        {
            get { lock (gate) return groups.Count; }
        }

        /// <summary>Every remembered group, in a stable order by key, for the same reason as All.</summary>
        public IList<GroupEntry> Groups
        {
            get
            {
                List<GroupEntry> copy;
                lock (gate) copy = new List<GroupEntry>(groups.Values);
                copy.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
                return copy.AsReadOnly();
            }
        }

        /// <summary>The remembered entry for a group key, or null.</summary>
        public GroupEntry FindGroup(string key)
        {
            if (key == null) return null;
            lock (gate) { GroupEntry entry; return groups.TryGetValue(key, out entry) ? entry : null; }
        }

        /// <summary>
        /// As Note, for a group. The same guards: no empty key, a blank name is the key, and a full
        /// list is logged about rather than silently refusing.
        /// </summary>
        public void NoteGroup(string key, string name)
        {
            if (string.IsNullOrEmpty(key)) return;
            name = string.IsNullOrEmpty(name) ? key : name;

            bool added;
            lock (gate)
            {
                GroupEntry existing;
                if (groups.TryGetValue(key, out existing))
                {
                    // Here "added" means changed. A rename replaces the entry and is raised as
                    // List.
                    added = existing.Name != name;
                    if (added) groups[key] = new GroupEntry(key, name);
                }
                else if (groups.Count >= MaxGroups)
                {
                    added = false;
                    log.Say("Not remembering group " + name + ": this driver already remembers " + MaxGroups.ToString(CultureInfo.InvariantCulture) + " groups.");
                }
                else
                {
                    groups[key] = new GroupEntry(key, name);
                    added = true;
                }
            }

            // This is raised after the lock is released, so a handler that saves does so without
            // holding it.
            if (added) RaiseChanged(KnownShadesChange.List);
        }

        /// <summary>Forget the given groups, so a group that no longer exists stops being offered.</summary>
        public void ForgetGroups(IEnumerable<string> keys)
        {
            if (keys == null) return;
            bool changed = false;
            lock (gate)
            {
                foreach (string key in keys) if (key != null && groups.Remove(key)) changed = true;
            }
            if (changed) RaiseChanged(KnownShadesChange.List);
        }

        /// <summary>
        /// Note a shade that discovery has seen. A blank name is the UID and a missing room is blank;
        /// a shade already known takes the name and room given here.
        /// </summary>
        public void Note(string uid, string label, string room)
        {
            if (string.IsNullOrEmpty(uid)) return;
            label = string.IsNullOrEmpty(label) ? uid : label;
            room = room ?? "";

            // One raise for the whole thing, and only when the list actually changed.
            bool added;
            lock (gate)
            {
                Entry existing;
                if (entries.TryGetValue(uid, out existing))
                {
                    added = existing.Label != label || existing.Room != room;
                    // A rename or a room change keeps the remembered level.
                    if (added) entries[uid] = new Entry(uid, label, room, existing.Level);
                }
                else if (entries.Count >= MaxShades)
                {
                    added = false;
                    // This is logged every time another new shade is noted while the list is full.
                    log.Say("Not remembering shade " + uid + ": this driver already remembers " + MaxShades.ToString(CultureInfo.InvariantCulture) + " shades.");
                }
                else
                {
                    entries[uid] = new Entry(uid, label, room, null);
                    added = true;
                }
            }

            if (added) RaiseChanged(KnownShadesChange.List);
        }

        /// <summary>Forget the given shades, for the same reason ForgetGroups exists.</summary>
        public void Forget(IEnumerable<string> uids)
        {
            if (uids == null) return;
            bool changed = false;
            lock (gate)
            {
                foreach (string uid in uids) if (uid != null && entries.Remove(uid)) changed = true;
            }
            if (changed) RaiseChanged(KnownShadesChange.List);
        }

        /// <summary>
        /// The last level commanded for a shade, or null if none is remembered.
        /// </summary>
        public int? Recall(string uid)
        {
            Entry entry = Find(uid);
            return entry == null ? null : entry.Level;
        }

        /// <summary>
        /// Remember where a shade was commanded to go. Only levels from 0 to 100 are kept; anything
        /// else is ignored.
        /// </summary>
        public void Remember(string uid, int level)
        {
            // A level outside 0 to 100 is dropped, not pulled into range.
            int? valid = ValidLevel(level);
            if (string.IsNullOrEmpty(uid) || !valid.HasValue) return;

            KnownShadesChange? raise = null;
            lock (gate)
            {
                Entry existing;
                if (entries.TryGetValue(uid, out existing))
                {
                    // Commanding the same level again raises nothing.
                    if (existing.Level != valid)
                    {
                        entries[uid] = new Entry(uid, existing.Label, existing.Room, valid);
                        raise = KnownShadesChange.Level;
                    }
                }
                else if (entries.Count < MaxShades)
                {
                    // A move can be remembered before discovery has seen the shade. Remember it
                    // under the uid; a discovery that knows the name replaces it later.
                    entries[uid] = new Entry(uid, uid, "", valid);
                    // Past MaxShades an unseen shade's move is not remembered, and nothing is
                    // logged. A new entry changes the list, not just a level, so it is raised as
                    // List.
                    raise = KnownShadesChange.List;
                }
            }

            if (raise != null) RaiseChanged(raise.Value);
        }

        private static int? ValidLevel(double? value)
        {
            // NaN fails every comparison, so without its own check it would slip past the range
            // test.
            if (!value.HasValue || double.IsNaN(value.Value) || value.Value < 0 || value.Value > 100) return null;
            return ShadeTracker.ToLevel(value.Value);
        }

        private void RaiseChanged(KnownShadesChange change)
        {
            Action<KnownShadesChange> handler = Changed;
            if (handler == null) return;
            // A multicast handler stops at the first subscriber that throws. Later subscribers
            // miss that change.
            try { handler(change); }
            catch (Exception e)
            {
                // A failure to write a remembered shade must not turn into a failure to move one.
                log.Say("Internal error saving the list of shades: " + e.Message);
            }
        }

        /// <summary>
        /// Immutable. Every update puts a new Entry in the dictionary.
        /// </summary>
        public sealed class Entry
        {
            internal Entry(string uid, string label, string room, int? level)
            {
                Uid = uid; Label = label; Room = room; Level = level;
            }

            /// <summary>The stable handle of the shade.</summary>
            public string Uid { get; private set; }

            public string Label { get; private set; }

            /// <summary>Blank until discovery is seen to know the room.</summary>
            public string Room { get; private set; }

            /// <summary>The last level commanded, 0 to 100, or null for never.</summary>
            public int? Level { get; private set; }
        }

        /// <summary>A remembered group.</summary>
        public sealed class GroupEntry
        {
            internal GroupEntry(string key, string name) { Key = key; Name = name; }

            public string Key { get; private set; }

            /// <summary>The group's name, or the key again if it had none.</summary>
            public string Name { get; private set; }
        }
    }
}
