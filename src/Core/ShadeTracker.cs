using System;
using System.Globalization;

namespace TriMesh.Core {
    /// <summary>
    /// What a shade is doing right now.
    /// </summary>
    /// <remarks>
    /// The bridge number is <c>position</c>, which is <b>0 = closed, 100 = open</b>.
    ///
    /// The bridge gives no travel time and no completion event, so when a shade has stopped
    /// is this layer's guess: while a shade is moving, each change of <i>position</i> counts
    /// as "still going" and restarts a quiet window. The move is treated as finished when the
    /// position reaches the target, or when nothing changes for the whole quiet window.
    /// A shade that reports no position at all simply follows its last commanded level.
    /// </remarks>
    public sealed class ShadeTracker : IShadeControl, IDisposable {
        /// <summary>Fully closed, percent.</summary>
        public const int Closed = 0;
        /// <summary>Fully open, percent.</summary>
        public const int Open = 100;
        /// <summary>With no sign of movement for this long after a command, the move is
        /// considered to have ended where the shade now reads.</summary>
        public static readonly TimeSpan SettleQuiet = TimeSpan.FromSeconds(5);
        /// <summary>Extra time allowed, after the estimated travel, for a shade that does not
        /// stop the moment it reaches its position.</summary>
        public static readonly TimeSpan SettleGrace = TimeSpan.FromSeconds(5);
        /// <summary>A new position is remembered only after it has held this long, so a run of
        /// bridge updates during one move cannot flood the non-volatile memory.</summary>
        public static readonly TimeSpan RememberAfter = TimeSpan.FromSeconds(5);

        private readonly IShadeCommands bridge;
        private readonly IScheduler scheduler;
        private readonly IWorkQueue queue;
        private readonly IShadeMemory memory;
        private readonly ILog log;

        private string label;
        private string room = "";
        private int? level;            // last position we can stand behind, percent
        private double? position;      // raw, whatever unit the shade counts in
        private bool everReported;     // the shade has given us its own position at some point
        private int? commanded;        // what we last asked for, percent
        private int? remembered;       // last position the shade reported, for restarts
        private int? target;           // where we believe a move is heading, null once settled
        private bool moving;
        private bool onBridge;
        private bool seen;
        private bool bridgeConnected;
        private Availability availability;
        private int? battery;
        private bool canSetPosition;
        private string problem;

        private IDisposable settleTimer;
        private IDisposable rememberTimer;
        private ShadeState published;
        private bool disposed;

        /// <summary>
        /// A uid is required. A null memory means positions are never recalled or saved, and a null
        /// log is replaced.
        /// </summary>
        public ShadeTracker(string uid, IShadeCommands bridge, IScheduler scheduler,
                IWorkQueue queue, IShadeMemory memory, ILog log) {
            if (string.IsNullOrEmpty(uid)) { throw new ArgumentException("a shade needs its bridge uid"); }
            Uid = uid;
            label = uid;
            this.bridge = bridge;
            this.scheduler = scheduler;
            this.queue = queue;
            this.memory = memory;
            this.log = log ?? new NullLog();
            TravelTime = TimeSpan.FromSeconds(30);
            // A recalled value outside 0..100 is dropped.
            remembered = memory == null ? null : Valid(memory.Recall(uid));
            // State is filled before any feed arrives, so it is never null; this first value
            // raises no Changed.
            published = Build();
        }

        /// <summary>Our own identifier for this shade, taken from the bridge and never changed.</summary>
        public string Uid { get; private set; }

        /// <summary>How long a fully open to fully closed run takes. The bridge does not say,
        /// so this is ours to set and defaults to a sane figure.</summary>
        public TimeSpan TravelTime { get; set; }

        /// <summary>Everything a panel needs, as one value. Never null.</summary>
        public ShadeState State { get { return published; } }

        /// <summary>Raised only when something a panel would see changes. Runs on the work thread.</summary>
        public event Action<ShadeState> Changed;

        // ---- feeds from the bridge (any thread) ---------------------------------------

        public void Update(DeviceSnapshot snapshot) {
            // Every feed and command is posted, so the fields are only touched on the work queue.
            Post(() => TakeSnapshot(snapshot));
        }

        public void BridgeConnected(bool connected) {
            Post(() => {
                bridgeConnected = connected;
                Publish();
            });
        }

        // ---- commands from a panel (any thread) --------------------------------------

        public void OpenShade() { Post(() => GoToLevel(Open)); }
        public void CloseShade() { Post(() => GoToLevel(Closed)); }
        public void StopShade() { Post(StopHere); }
        public void GoTo(double percentOpen) { Post(() => GoToLevel(ToLevel(percentOpen))); }

        public void Toggle() {
            Post(() => {
                // A moving shade is stopped. Otherwise a closed shade opens and anything else,
                // including an unknown position, closes.
                if (moving) { StopHere(); return; }
                int? level = ReportableLevel();
                GoToLevel(level != null && level.Value == Closed ? Open : Closed);
            });
        }

        // ---- a shade following its room ---------------------------------------------

        /// <summary>The room telling this shade where it should be, or null when no room
        /// has a say. If the shade has since left the bridge, it stays put (seen &amp;&amp; !onBridge).</summary>
        internal void FollowGroup(int? goal) {
            Post(() => {
                // Nothing is followed after disposal or once the shade has left the bridge. A
                // shade not yet seen still follows.
                if (disposed || (seen && !onBridge)) { return; }
                problem = null;
                // With no goal, the target is dropped and the quiet window decides when movement
                // ends, rather than ending it at once.
                if (goal == null) {
                    target = null;
                    ArmSettle(SettleQuiet);
                    Publish();
                    return;
                }
                // Nothing is sent from here; the room issued the command, and this only tracks it.
                int level = Math.Max(Closed, Math.Min(Open, goal.Value));
                commanded = level;
                NotifyMoving(level);
            });
        }

        /// <summary>A room sent us a command and the bridge refused it. Same
        /// handling as any other refused command.</summary>
        internal void FollowFailed(CommandResult result) {
            Post(() => CommandFinished(result));
        }

        public void Dispose() {
            // Disposal is queued behind pending work, which then finds disposed set and publishes
            // nothing.
            Post(() => {
                disposed = true;
                CancelTimer(ref settleTimer);
                CancelTimer(ref rememberTimer);
            });
        }

        // ---- on the work thread --------------------------------------------------------

        private void TakeSnapshot(DeviceSnapshot s) {
            // A null snapshot means the shade was removed. Seen is set so later commands are
            // refused rather than sent.
            if (s == null) {
                if (onBridge) { log.Say("Shade " + label + " (" + Uid + ") is no longer on the bridge."); }
                onBridge = false;
                seen = true;
                Publish();
                return;
            }
            onBridge = true;
            seen = true;
            label = s.Label;
            room = s.Room;
            availability = s.Availability;
            canSetPosition = s.CanSetPosition;
            battery = s.Battery == null ? (int?)null : ToLevel(s.Battery.Value);

            // This picks up a move the shade reports itself, e.g. one started elsewhere. It is
            // skipped while already moving so our own target is kept. It runs before SetLevel so
            // the level change below counts as movement.
            if (!moving && s.MovingTo != null && (s.Position == null || ToLevel(s.MovingTo.Value) != ToLevel(s.Position.Value))) {
                NotifyMoving(ToLevel(s.MovingTo.Value));
            }
            position = s.Position;
            if (s.Position != null) {
                everReported = true;
            }
            SetLevel(s.Position == null ? (int?)null : ToLevel(s.Position.Value));
        }

        private void SetLevel(int? newLevel) {
            // An unchanged level still publishes, because label, room, battery or availability may
            // have changed.
            bool changed = level != newLevel;
            level = newLevel;
            if (changed && newLevel != null) {
                // A fresh reading clears an earlier command failure.
                problem = null;
            }
            if (!changed) {
                Publish();
                return;
            }
            if (moving) {
                // Each move of the position is evidence the shade is still going, so the
                // quiet window restarts from here.
                ArmSettle(SettleQuiet);
                // Reaching the target ends the move at once; otherwise only the settle timer ends
                // it.
                if (newLevel != null && target != null && newLevel.Value == target.Value) {
                    NotifyStopped();
                    return;
                }
                Publish();
                return;
            }
            // At rest, every new level is remembered, with the save delayed and merged.
            Remember(ReportableLevel());
            Publish();
        }

        /// <summary>What a panel is shown as the position: what the shade reports, or, when
        /// it has never reported one, what we last asked for, or what we knew at a restart.</summary>
        private int? ReportableLevel() {
            if (level != null) { return level; }
            // Once a shade has reported a position, a lost reading shows as unknown rather than as
            // a stale command.
            if (everReported) { return null; }
            return commanded != null ? commanded : remembered;
        }

        private void GoToLevel(int requested) {
            // Only a shade seen and then removed is refused; a preloaded shade not yet listed is
            // still sent the command.
            if (seen && !onBridge) {
                problem = "This shade is no longer on the bridge, so nothing was sent.";
                Publish();
                return;
            }
            int level = requested;
            problem = null;
            // The ends use direction commands, never a position command; requests past either end
            // do the same.
            if (level >= Open) {
                Send(Direction.Up, null);
            } else if (level <= Closed) {
                Send(Direction.Down, null);
            } else if (!canSetPosition) {
                // Without position support, the request rounds to the nearer end with 50 going
                // open, e.g. 49 closes.
                int full = level >= 50 ? Open : Closed;
                log.Say("Shade " + label + " cannot go to a position, so going to "
                    + Describe(full) + " instead.");
                Send(full == Open ? Direction.Up : Direction.Down, null);
                level = full;
            } else {
                Send(null, level);
            }
            // Commanded records the end actually used, which stands in as the position for a shade
            // that never reports.
            commanded = level;
            NotifyMoving(level);
        }

        private void StopHere() {
            Send(Direction.Stop, null);
            // The target is cleared but moving stays true until the quiet window passes, so the
            // status reads "Stopping".
            target = null;
            ArmSettle(SettleQuiet);
            Publish();
        }

        private void Send(Direction? direction, int? toLevel) {
            // The bridge may answer on any thread, so the reply is posted back to the queue.
            Action<CommandResult> reply = result => Post(() => CommandFinished(result));
            if (direction != null) {
                bridge.Move(Uid, direction.Value, reply);
            } else {
                bridge.MoveTo(Uid, toLevel.Value, reply);
            }
        }

        private void CommandFinished(CommandResult result) {
            // Success changes nothing; the end of a move is found from positions or the settle
            // timer.
            if (result.Ok || disposed) { return; }
            CancelTimer(ref settleTimer);
            moving = false;
            target = null;
            // Clearing commanded makes a non-reporting shade fall back to its remembered level.
            commanded = null;
            string why;
            switch (result.Kind) {
                case CommandResultKind.NotConnected: why = "the bridge is not connected"; break;
                case CommandResultKind.ConnectionLost: why = "the connection to the bridge dropped before it answered"; break;
                default: why = string.IsNullOrEmpty(result.Error) ? "the bridge did not say why" : result.Error; break;
            }
            problem = "That did not reach the shade: " + why + ".";
            log.Say("Shade " + label + ": " + problem);
            Publish();
        }

        private void NotifyMoving(int toLevel) {
            moving = true;
            target = toLevel;
            // The wait is estimated travel plus grace. With 30 s travel, 20 to 80 gives 18 s + 5 s
            // = 23 s; an unknown start assumes the full 30 s, giving 35 s.
            ArmSettle(TravelEstimate(level, toLevel) + SettleGrace);
            Publish();
        }

        private void NotifyStopped() {
            CancelTimer(ref settleTimer);
            moving = false;
            target = null;
            Remember(ReportableLevel());
            Publish();
        }

        private void ArmSettle(TimeSpan delay) {
            // Only one settle timer exists; re-arming replaces it. A timer that had already fired,
            // its callback still queued, is no longer the one in settleTimer, so that callback
            // does nothing.
            CancelTimer(ref settleTimer);
            IDisposable timer = null;
            timer = settleTimer = scheduler.Schedule(delay, () => Post(() => {
                if (settleTimer != timer) { return; }
                settleTimer = null;
                // Moving and disposed are rechecked because the move may have ended, or the
                // tracker been disposed, between scheduling and running.
                if (moving && !disposed) {
                    log.Debug("Shade " + label + ": no more movement reported, calling it stopped");
                    NotifyStopped();
                }
            }));
        }

        private TimeSpan TravelEstimate(int? from, int to) {
            double distance = from == null ? Open : Math.Abs(to - from.Value);
            // A floor of 500 ms applies. With 30 s travel, a 1% step gives 300 ms, raised to 500
            // ms.
            return TimeSpan.FromMilliseconds(Math.Max(TravelTime.TotalMilliseconds * distance / 100.0, 500));
        }

        private void Remember(int? value) {
            int? clean = Valid(value);
            // Remembered changes at once, so a repeat of the same value is skipped. A newer value
            // within RememberAfter replaces the pending save, so only the last one is written.
            if (clean == null || clean == remembered || memory == null) { return; }
            remembered = clean;
            int save = clean.Value;
            CancelTimer(ref rememberTimer);
            IDisposable timer = null;
            timer = rememberTimer = scheduler.Schedule(RememberAfter, () => Post(() => {
                // As with the settle timer, a callback queued before a newer save is stale.
                if (rememberTimer != timer) { return; }
                rememberTimer = null;
                if (!disposed) { memory.Remember(Uid, save); }
            }));
        }

        private void Publish() {
            if (disposed) { return; }
            ShadeState now = Build();
            // Changed fires only on a visible difference. A handler's exception is logged so it
            // cannot break the queue.
            if (now.SameAs(published)) { return; }
            published = now;
            Action<ShadeState> raise = Changed;
            if (raise == null) { return; }
            try { raise(now); }
            catch (Exception ex) { log.Say("Internal error in a shade handler: " + ex.Message); }
        }

        private ShadeState Build() {
            return new ShadeState {
                Uid = Uid,
                Label = label,
                Room = room,
                Level = ReportableLevel(),
                Position = position,
                IsMoving = moving,
                Target = target,
                IsOnline = bridgeConnected && onBridge && availability != Availability.Offline,
                OnBridge = onBridge,
                Battery = battery,
                CanSetPosition = canSetPosition,
                Status = StatusLine(),
                Problem = problem
            };
        }

        /// <summary>
        /// The order sets priority: connection, then listing, presence, availability, problem,
        /// movement and finally level.
        /// </summary>
        private string StatusLine() {
            if (!bridgeConnected) { return "Waiting for the bridge connection."; }
            if (!seen) { return "Waiting for the bridge to list this shade."; }
            if (!onBridge) { return "This shade is no longer on the bridge."; }
            if (availability == Availability.Offline) { return "The bridge reports this shade offline."; }
            if (problem != null) { return problem; }
            if (moving) { return target == null ? "Stopping" : "Moving to " + Describe(target); }
            if (level != null) { return Describe(level); }
            int? last = ReportableLevel();
            return last != null ? Describe(last) + " (last commanded; this shade does not report its position)"
                                : "Position not reported.";
        }

        // ---- helpers ----------------------------------------------------------------

        /// <summary>A plain-English percentage for a panel.</summary>
        public static string Describe(int? value) {
            if (value == null) { return "position not reported"; }
            if (value.Value >= Open) { return "Open (100%)"; }
            if (value.Value <= Closed) { return "Closed (0%)"; }
            return value.Value.ToString(CultureInfo.InvariantCulture) + "% open";
        }

        /// <summary>A reading rounded to a whole percent and held in 0..100.</summary>
        internal static int ToLevel(double value) {
            if (double.IsNaN(value)) { return Closed; }
            // Rounds half up, e.g. 49.5 gives 50 and 12.4 gives 12. NaN counts as closed, and
            // results stay in 0..100.
            int whole = (int)Math.Floor(value + 0.5);
            return Math.Max(Closed, Math.Min(Open, whole));
        }

        private static int? Valid(int? value) {
            return value == null || value.Value < Closed || value.Value > Open ? (int?)null : value;
        }

        private void Post(Action work) { queue.Post(work); }

        private static void CancelTimer(ref IDisposable timer) {
            if (timer == null) { return; }
            timer.Dispose();
            timer = null;
        }
    }

    /// <summary>
    /// Everything a panel needs to show and drive one shade, captured in one immutable value
    /// so a panel is never left half updated.
    /// </summary>
    public sealed class ShadeState {
        /// <summary>Our identifier for the shade, never changed.</summary>
        public string Uid { get; internal set; }

        /// <summary>The bridge's label for the shade.</summary>
        public string Label { get; internal set; }

        /// <summary>The room the bridge puts the shade in, or "" when it says none.</summary>
        public string Room { get; internal set; }

        /// <summary>Percent open to show a person, or null when the position is not known.</summary>
        public int? Level { get; internal set; }

        /// <summary>Raw reading in whatever unit the shade counts in, or null when not reported.</summary>
        public double? Position { get; internal set; }

        /// <summary>True while the shade is believed to be moving.</summary>
        public bool IsMoving { get; internal set; }

        /// <summary>Percent open it is heading for, or null when not known or not moving.</summary>
        public int? Target { get; internal set; }

        /// <summary>True when the bridge connection is up and the shade is reported online.</summary>
        public bool IsOnline { get; internal set; }

        /// <summary>True when the bridge has this shade, online or not. False when it was
        /// removed or has not been seen.</summary>
        public bool OnBridge { get; internal set; }

        /// <summary>Battery percent, or null when the shade does not report one.</summary>
        public int? Battery { get; internal set; }

        /// <summary>False when the link can only open, close and stop, so no position.</summary>
        public bool CanSetPosition { get; internal set; }

        /// <summary>Plain-English current state, e.g. "60% open" or "Moving to 40% open".</summary>
        public string Status { get; internal set; }

        /// <summary>Last problem sending to the shade, or null when there is none.</summary>
        public string Problem { get; internal set; }

        /// <summary>
        /// Every published field is compared here. A field added to ShadeState but not here would
        /// not raise Changed when only it changes.
        /// </summary>
        internal bool SameAs(ShadeState other) {
            return other != null
                && Uid == other.Uid && Label == other.Label && Room == other.Room
                && Level == other.Level && Position == other.Position
                && IsMoving == other.IsMoving && Target == other.Target
                && IsOnline == other.IsOnline && OnBridge == other.OnBridge
                && Battery == other.Battery && CanSetPosition == other.CanSetPosition
                && Status == other.Status && Problem == other.Problem;
        }
    }
}
