using System;
using System.Collections.Generic;
using System.Globalization;

namespace TriMesh.Core {
    /// <summary>
    /// Turns the bridge's device list into one <see cref="ShadeTracker"/> per shade, and keeps
    /// them up to date as devices appear, change and go away.
    /// </summary>
    /// <remarks>
    /// Everything here runs on one work queue. The client raises its events from another
    /// thread, so each one is re-posted before it is acted on, which also keeps
    /// <see cref="ShadeAdded"/> in the order the bridge listed the shades.
    /// </remarks>
    public sealed class ShadeDirectory : IDisposable {
        private readonly BridgeClient bridge;
        private readonly IScheduler scheduler;
        private readonly IWorkQueue queue;
        private readonly IShadeMemory memory;
        private readonly ILog log;
        private bool connected;
        // Kept so that Dispose can let go of the client's events.
        private readonly Action<IList<DeviceSnapshot>> listReplaced;
        private readonly Action<DeviceSnapshot> deviceChanged;
        private readonly Action<string> deviceRemoved;
        private readonly Action<bool> connectedChanged;
        private readonly object gate = new object();
        /// <summary>
        /// The lock guards the dictionary because Shades and Find may be called from any thread.
        /// </summary>
        private readonly Dictionary<string, ShadeTracker> trackers = new Dictionary<string, ShadeTracker>(StringComparer.Ordinal);

        public ShadeDirectory(BridgeClient bridge, IScheduler scheduler, IWorkQueue queue,
                IShadeMemory memory, ILog log) {
            if (bridge == null) { throw new ArgumentNullException("bridge"); }
            this.bridge = bridge;
            this.scheduler = scheduler ?? new SystemScheduler();
            // This reads this.log when an error occurs, by which time it has been assigned.
            this.queue = queue ?? new SerialQueue(ex => this.log.Say("Internal error: " + ex));
            this.log = log ?? new NullLog();
            this.memory = memory;

            // Each client event is re-posted before it is handled, keeping all work on the queue
            // in arrival order.
            bridge.DeviceListReplaced += listReplaced = list => this.queue.Post(() => Reconcile(list));
            bridge.DeviceChanged += deviceChanged = device => this.queue.Post(() => OnDeviceChanged(device));
            bridge.DeviceRemoved += deviceRemoved = uid => this.queue.Post(() => OnDeviceRemoved(uid));
            bridge.ConnectedChanged += connectedChanged = up => this.queue.Post(() => OnConnected(up));

            // The starting state is read after subscribing, so a list that arrives meanwhile is
            // also handled, through its event.
            this.queue.Post(() => {
                OnConnected(bridge.IsConnected);
                if (bridge.HaveDeviceList) { Reconcile(bridge.Devices); }
            });
        }

        /// <summary>Raised once for each shade when it is first added.</summary>
        public event Action<ShadeTracker> ShadeAdded;

        /// <summary>A shade's state changed, e.g. its position.</summary>
        public event Action<ShadeTracker> ShadeChanged;

        /// <summary>Every shade known, including ones the bridge no longer has, sorted by uid.</summary>
        public IList<ShadeTracker> Shades {
            get {
                lock (gate) {
                    // Callers get a sorted, read-only copy, so they can iterate while shades are
                    // added or removed.
                    var list = new List<ShadeTracker>(trackers.Values);
                    list.Sort(delegate(ShadeTracker a, ShadeTracker b) {
                        return string.CompareOrdinal(a.Uid, b.Uid);
                    });
                    return list.AsReadOnly();
                }
            }
        }

        public ShadeTracker Find(string uid) {
            if (uid == null) { return null; }
            lock (gate) { ShadeTracker t; return trackers.TryGetValue(uid, out t) ? t : null; }
        }

        /// <summary>
        /// Make sure these shades exist, in this order, before the bridge has listed them.
        /// Used at startup so the room can be wired and the panel joins in a fixed order.
        /// </summary>
        public void Preload(IEnumerable<string> uids) {
            if (uids == null) { return; }
            var copy = new List<string>(uids);
            queue.Post(() => {
                foreach (string uid in copy) {
                    // Empty uids are skipped. A preloaded shade has OnBridge false until the
                    // bridge lists it.
                    if (!string.IsNullOrEmpty(uid)) { Add(uid, null); }
                }
            });
        }

        /// <summary>
        /// Drop the shades the bridge no longer has, and pass their uids to
        /// <paramref name="done"/>. Runs on the work queue.
        /// </summary>
        public void ForgetMissing(Action<IList<string>> done) {
            queue.Post(() => {
                var forgotten = new List<string>();
                foreach (ShadeTracker t in Shades) {
                    // This uses each shade's published state, so preloaded shades not yet listed
                    // are dropped too.
                    if (!t.State.OnBridge) { forgotten.Add(t.Uid); }
                }
                lock (gate) {
                    foreach (string uid in forgotten) {
                        // Disposal is queued and takes effect after work already posted to that
                        // shade.
                        trackers[uid].Dispose();
                        trackers.Remove(uid);
                    }
                }
                if (forgotten.Count > 0) {
                    log.Say("Forgot " + forgotten.Count.ToString(CultureInfo.InvariantCulture)
                        + " shade(s) no longer on the bridge: " + string.Join(", ", forgotten.ToArray()));
                }
                if (done != null) { done(forgotten.AsReadOnly()); }
            });
        }

        // ---- on the work thread ---------------------------------------------------------

        private void Reconcile(IList<DeviceSnapshot> list) {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (DeviceSnapshot s in list) {
                // Devices that are not shades are skipped, so a shade missing from a full list
                // counts as removed.
                if (!s.IsShade) { continue; }
                seen.Add(s.Uid);
                ShadeTracker existing = Find(s.Uid);
                if (existing == null) {
                    Add(s.Uid, s);
                } else {
                    existing.Update(s);
                }
            }
            foreach (ShadeTracker t in Shades) {
                // Absent shades are marked removed but kept until ForgetMissing runs.
                if (!seen.Contains(t.Uid)) { t.Update(null); }
            }
        }

        private void OnDeviceChanged(DeviceSnapshot device) {
            ShadeTracker existing = Find(device.Uid);
            if (device.IsShade) {
                if (existing == null) { Add(device.Uid, device); } else { existing.Update(device); }
            } else if (existing != null) {
                existing.Update(null);
            }
        }

        private void OnDeviceRemoved(string uid) {
            ShadeTracker existing = Find(uid);
            if (existing != null) { existing.Update(null); }
        }

        private void OnConnected(bool up) {
            connected = up;
            foreach (ShadeTracker t in Shades) { t.BridgeConnected(up); }
        }

        private void Add(string uid, DeviceSnapshot first) {
            // A uid already present is ignored, so a preloaded shade is updated rather than
            // duplicated.
            if (Find(uid) != null) { return; }
            var tracker = new ShadeTracker(uid, bridge, scheduler, queue, memory, log);
            // Subscribing before the first updates are posted means their changes reach
            // ShadeChanged.
            tracker.Changed += state => RaiseShadeChanged(tracker);
            lock (gate) { trackers[uid] = tracker; }
            // A new tracker assumes no connection until told, so the current state is passed on.
            tracker.BridgeConnected(connected);
            if (first != null) { tracker.Update(first); }
            Action<ShadeTracker> raise = ShadeAdded;
            if (raise != null) {
                // ShadeAdded runs before the tracker's posted updates, so handlers first see the
                // initial state and then get changes.
                try { raise(tracker); }
                catch (Exception ex) { log.Say("Internal error adding a shade: " + ex.Message); }
            }
        }

        private void RaiseShadeChanged(ShadeTracker t) {
            Action<ShadeTracker> raise = ShadeChanged;
            if (raise == null) { return; }
            try { raise(t); }
            catch (Exception ex) { log.Say("Internal error passing on a shade change: " + ex.Message); }
        }

        public void Dispose() {
            // The client may run on, so its events are let go of first: nothing it says after this
            // adds or updates a shade, nor keeps this directory alive.
            bridge.DeviceListReplaced -= listReplaced;
            bridge.DeviceChanged -= deviceChanged;
            bridge.DeviceRemoved -= deviceRemoved;
            bridge.ConnectedChanged -= connectedChanged;
            queue.Post(() => {
                // Trackers stay in the dictionary; each only stops publishing once its own queued
                // disposal runs.
                foreach (ShadeTracker t in Shades) { t.Dispose(); }
            });
        }
    }
}
