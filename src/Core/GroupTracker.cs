using System;

namespace TriMesh.Core {
    /// <summary>
    /// One group of shades: what its shades are doing, seen as one, and its buttons.
    /// </summary>
    /// <remarks>
    /// The state is worked out from the member shades' own trackers, so a group moves, stops and
    /// settles exactly when they do. A command goes to the bridge once for each radio the group
    /// answers on, and the member shades are told to follow it.
    /// </remarks>
    public sealed class GroupTracker : IShadeControl {
        private readonly IGroupCommands bridge;
        private readonly ShadeDirectory directory;
        private readonly IWorkQueue queue;
        private readonly ILog log;

        private GroupInfo info;
        private bool seen;              // the bridge has listed its devices since this group was made
        private bool onBridge;
        private bool bridgeConnected;
        private string blocked;
        private string problem;
        private bool disposed;
        private volatile GroupState published;

        internal GroupTracker(GroupInfo info, IGroupCommands bridge, ShadeDirectory directory,
                IWorkQueue queue, ILog log) {
            if (info == null) { throw new ArgumentNullException("info"); }
            this.info = info;
            this.bridge = bridge;
            this.directory = directory;
            this.queue = queue;
            this.log = log ?? new NullLog();
            Key = info.Key;
            // As with a shade, the first state raises no Changed.
            published = Build();
        }

        /// <summary>The group's key, never changed.</summary>
        public string Key { get; private set; }

        /// <summary>Everything a panel needs, as one value. Never null.</summary>
        public GroupState Now() { return published; }

        /// <summary>Raised only when something a panel would see changes. Runs on the work thread.</summary>
        public event Action<GroupState> Changed;

        // ---- feeds from the directory (on the work thread) ----------------------------

        internal bool Has(string uid) { return info.Has(uid); }

        internal void Take(GroupInfo next) {
            info = next;
            seen = true;
            onBridge = true;
            blocked = null;
            Publish();
        }

        /// <summary>The group is on the bridge but holds hardware that is not a shade.</summary>
        internal void Block(string why) {
            seen = true;
            onBridge = true;
            blocked = why;
            Publish();
        }

        internal void Gone() {
            if (onBridge) { log.Say("Group " + info.Name + " is no longer on the bridge."); }
            seen = true;
            onBridge = false;
            blocked = null;
            Publish();
        }

        internal void BridgeConnected(bool up) {
            bridgeConnected = up;
            Publish();
        }

        internal void ShadesChanged() { Publish(); }

        internal void Dispose() { disposed = true; }

        // ---- commands from a panel (any thread) --------------------------------------

        public void OpenShade() { Post(() => GoToLevel(ShadeTracker.Open)); }
        public void CloseShade() { Post(() => GoToLevel(ShadeTracker.Closed)); }
        public void StopShade() { Post(StopHere); }
        public void GoTo(double percentOpen) { Post(() => GoToLevel(ShadeTracker.ToLevel(percentOpen))); }

        public void Toggle() {
            Post(() => {
                // As for one shade: a moving group is stopped, a closed one opens and anything
                // else, a mixed or unknown group included, closes.
                GroupState now = Build();
                if (now.IsMoving) { StopHere(); return; }
                GoToLevel(now.Level != null && now.Level.Value == ShadeTracker.Closed ? ShadeTracker.Open : ShadeTracker.Closed);
            });
        }

        // ---- on the work thread --------------------------------------------------------

        private void GoToLevel(int requested) {
            if (!CanSend()) { return; }
            int level = requested;
            // The ends use direction commands, as for one shade.
            if (level >= ShadeTracker.Open) {
                Send(Direction.Up, level);
            } else if (level <= ShadeTracker.Closed) {
                Send(Direction.Down, level);
            } else if (!Build().CanSetPosition) {
                int full = level >= 50 ? ShadeTracker.Open : ShadeTracker.Closed;
                log.Say("Group " + info.Name + " cannot go to a position, so going to "
                    + ShadeTracker.Describe(full) + " instead.");
                Send(full == ShadeTracker.Open ? Direction.Up : Direction.Down, full);
            } else {
                Send(null, level);
            }
        }

        private void StopHere() {
            if (!CanSend()) { return; }
            Send(Direction.Stop, null);
        }

        /// <summary>A blocked group, or one with no radio to send to yet, sends nothing and says why.</summary>
        private bool CanSend() {
            string why = blocked ?? (info.Targets.Count == 0
                ? "The bridge has not listed this group's shades, so nothing was sent." : null);
            problem = why;
            if (why != null) {
                log.Say("Group " + info.Name + ": " + why);
                Publish();
            }
            return why == null;
        }

        /// <summary>One command for each radio; the shades there follow it, to the level or, on a
        /// stop, to wherever they come to rest.</summary>
        private void Send(Direction? direction, int? level) {
            foreach (GroupTarget target in info.Targets) {
                GroupTarget sent = target;
                // The bridge may answer on any thread, so the reply is posted back to the queue.
                Action<CommandResult> reply = result => Post(() => CommandFinished(sent, result));
                if (direction != null) {
                    bridge.GroupMove(target.Protocol, target.GroupId, direction.Value, reply);
                } else {
                    bridge.GroupMoveTo(target.Protocol, target.GroupId, level.Value, reply);
                }
                foreach (string uid in target.Members) {
                    ShadeTracker shade = directory.Find(uid);
                    if (shade != null) { shade.FollowGroup(direction == Direction.Stop ? null : level); }
                }
            }
            Publish();
        }

        private void CommandFinished(GroupTarget target, CommandResult result) {
            if (result.Ok || disposed) { return; }
            string why;
            switch (result.Kind) {
                case CommandResultKind.NotConnected: why = "the bridge is not connected"; break;
                case CommandResultKind.ConnectionLost: why = "the connection to the bridge dropped before it answered"; break;
                default: why = string.IsNullOrEmpty(result.Error) ? "the bridge did not say why" : result.Error; break;
            }
            problem = "That did not reach the group: " + why + ".";
            log.Say("Group " + info.Name + ": " + problem);
            // The shades on that radio did not get it either.
            foreach (string uid in target.Members) {
                ShadeTracker shade = directory.Find(uid);
                if (shade != null) { shade.FollowFailed(result); }
            }
            Publish();
        }

        private void Publish() {
            if (disposed) { return; }
            GroupState now = Build();
            if (now.SameAs(published)) { return; }
            published = now;
            Action<GroupState> raise = Changed;
            if (raise == null) { return; }
            try { raise(now); }
            catch (Exception ex) { log.Say("Internal error in a group handler: " + ex.Message); }
        }

        private GroupState Build() {
            int online = 0;
            int? first = null;
            bool mixed = false;
            bool moving = false;
            bool sameHeading = true;
            int? heading = null;
            bool canSetPosition = info.Members.Count > 0;
            bool lowBattery = false;
            foreach (string uid in info.Members) {
                ShadeTracker shade = directory.Find(uid);
                if (shade == null) { canSetPosition = false; continue; }
                ShadeState s = shade.State;
                if (s.IsOnline) { online++; }
                // The shades that report a level decide it; one that disagrees makes the group mixed.
                if (s.Level != null) {
                    if (first == null) { first = s.Level; } else if (first.Value != s.Level.Value) { mixed = true; }
                }
                if (s.IsMoving) {
                    if (!moving) { moving = true; heading = s.Target; } else if (heading != s.Target) { sameHeading = false; }
                }
                if (!s.CanSetPosition) { canSetPosition = false; }
                if (s.Battery != null && s.Battery.Value <= ShadeLook.LowBattery) { lowBattery = true; }
            }
            var state = new GroupState {
                Key = Key,
                Name = info.Name,
                Level = mixed ? null : first,
                Mixed = mixed,
                IsMoving = moving,
                Target = moving && sameHeading ? heading : null,
                Stopping = moving && sameHeading && heading == null,
                IsOnline = bridgeConnected && onBridge && online > 0,
                OnBridge = onBridge,
                CanSetPosition = canSetPosition,
                LowBattery = lowBattery,
                Shades = info.Members.Count,
                ShadesOnline = online,
                Problem = problem,
                Blocked = blocked
            };
            state.Status = StatusLine(state);
            return state;
        }

        /// <summary>
        /// In the order a shade's status uses: connection, listing, presence, availability,
        /// problem, movement and finally level.
        /// </summary>
        private string StatusLine(GroupState s) {
            if (!bridgeConnected) { return "Waiting for the bridge connection."; }
            if (!seen) { return "Waiting for the bridge to list this group."; }
            if (!onBridge) { return "This group is no longer on the bridge."; }
            if (blocked != null) { return blocked; }
            if (s.ShadesOnline == 0) { return "The bridge reports every shade in this group offline."; }
            if (problem != null) { return problem; }
            if (s.IsMoving) {
                return s.Target != null ? "Moving to " + ShadeTracker.Describe(s.Target) : (s.Stopping ? "Stopping" : "Moving");
            }
            if (s.Level != null) { return ShadeTracker.Describe(s.Level); }
            return s.Mixed ? "Mixed: the shades are not all at one level." : "Position not reported.";
        }

        private void Post(Action work) { queue.Post(work); }
    }
}
