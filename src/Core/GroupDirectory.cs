using System;
using System.Collections.Generic;

namespace TriMesh.Core {
    /// <summary>
    /// Turns the bridge's groups of shades into one <see cref="GroupTracker"/> per group, and keeps
    /// them up to date as devices appear, change and go away, and as their shades move.
    /// </summary>
    /// <remarks>
    /// Everything here runs on one work queue, as in <see cref="ShadeDirectory"/>: the client's
    /// events are re-posted before they are acted on, and a shade's change already arrives there.
    /// </remarks>
    public sealed class GroupDirectory : IDisposable {
        private readonly BridgeClient bridge;
        private readonly ShadeDirectory directory;
        private readonly IWorkQueue queue;
        private readonly ILog log;
        private bool connected;
        private bool disposed;
        // Kept so that Dispose can let go of the client's events.
        private readonly Action<IList<DeviceSnapshot>> listReplaced;
        private readonly Action<DeviceSnapshot> deviceChanged;
        private readonly Action<string> deviceRemoved;
        private readonly Action<bool> connectedChanged;
        private readonly Dictionary<string, GroupTracker> trackers = new Dictionary<string, GroupTracker>(StringComparer.Ordinal);
        // The left-out groups already logged, so each is said once rather than on every refresh.
        private readonly HashSet<string> saidLeftOut = new HashSet<string>(StringComparer.Ordinal);

        /// <remarks>A group keeps no timers of its own: its movement is its shades', so the
        /// scheduler is not needed here.</remarks>
        public GroupDirectory(BridgeClient bridge, ShadeDirectory directory, IScheduler scheduler,
                IWorkQueue queue, ILog log) {
            if (bridge == null) { throw new ArgumentNullException("bridge"); }
            if (directory == null) { throw new ArgumentNullException("directory"); }
            this.bridge = bridge;
            this.directory = directory;
            this.queue = queue ?? new SerialQueue(ex => this.log.Say("Internal error: " + ex));
            this.log = log ?? new NullLog();

            // Any change to the devices can change the groups, so each one works them out again.
            bridge.DeviceListReplaced += listReplaced = list => this.queue.Post(Refresh);
            bridge.DeviceChanged += deviceChanged = device => this.queue.Post(Refresh);
            bridge.DeviceRemoved += deviceRemoved = uid => this.queue.Post(Refresh);
            bridge.ConnectedChanged += connectedChanged = up => this.queue.Post(() => OnConnected(up));
            directory.ShadeChanged += OnShadeChanged;

            this.queue.Post(() => {
                OnConnected(bridge.IsConnected);
                Refresh();
            });
        }

        /// <summary>Raised once for each group when it is first added.</summary>
        public event Action<GroupTracker> GroupAdded;

        /// <summary>
        /// Make sure these groups exist, in this order, before the bridge has listed them. They have
        /// no shades to drive until it does.
        /// </summary>
        public void Preload(IEnumerable<GroupInfo> groups) {
            if (groups == null) { return; }
            var copy = new List<GroupInfo>(groups);
            queue.Post(() => {
                foreach (GroupInfo info in copy) {
                    if (info != null && !trackers.ContainsKey(info.Key)) { Add(info, false); }
                }
            });
        }

        // ---- on the work thread ---------------------------------------------------------

        private void Refresh() {
            // Without a device list every group would look gone, so nothing is decided until one
            // has arrived.
            if (disposed || !bridge.HaveDeviceList) { return; }
            var leftOut = new List<LeftOutGroup>();
            var present = new HashSet<string>(StringComparer.Ordinal);
            foreach (GroupInfo info in BridgeGroups.Find(bridge.Devices, leftOut)) {
                present.Add(info.Key);
                GroupTracker existing;
                if (trackers.TryGetValue(info.Key, out existing)) { existing.Take(info); } else { Add(info, true); }
            }
            foreach (LeftOutGroup group in leftOut) {
                present.Add(group.Key);
                if (saidLeftOut.Add(group.Log)) { log.Say(group.Log); }
                GroupTracker known;
                if (trackers.TryGetValue(group.Key, out known)) { known.Block(group.Status); }
            }
            foreach (GroupTracker t in trackers.Values) {
                if (!present.Contains(t.Key)) { t.Gone(); }
            }
        }

        private void OnShadeChanged(ShadeTracker shade) {
            foreach (GroupTracker t in trackers.Values) {
                if (t.Has(shade.Uid)) { t.ShadesChanged(); }
            }
        }

        private void OnConnected(bool up) {
            connected = up;
            foreach (GroupTracker t in trackers.Values) { t.BridgeConnected(up); }
        }

        private void Add(GroupInfo info, bool listed) {
            var tracker = new GroupTracker(info, bridge, directory, queue, log);
            trackers[info.Key] = tracker;
            tracker.BridgeConnected(connected);
            if (listed) { tracker.Take(info); }
            Action<GroupTracker> raise = GroupAdded;
            if (raise != null) {
                try { raise(tracker); }
                catch (Exception ex) { log.Say("Internal error adding a group: " + ex.Message); }
            }
        }

        public void Dispose() {
            // As in ShadeDirectory, the client and the shades may run on without this directory.
            bridge.DeviceListReplaced -= listReplaced;
            bridge.DeviceChanged -= deviceChanged;
            bridge.DeviceRemoved -= deviceRemoved;
            bridge.ConnectedChanged -= connectedChanged;
            directory.ShadeChanged -= OnShadeChanged;
            queue.Post(() => {
                disposed = true;
                foreach (GroupTracker t in trackers.Values) { t.Dispose(); }
            });
        }
    }
}
