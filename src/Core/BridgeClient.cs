/*
 * Keeps one authenticated WebSocket connection to a TriMesh bridge alive, speaks its JSON message
 * protocol, and holds a mirror of the bridge's devices that other threads can read at any time.
 * Public calls only post work to a serial queue, and all connection and protocol state is changed
 * from that queue. Socket connects run elsewhere and post their result back. Each connection
 * attempt bumps a generation counter, so timers, received text and closes from an older socket are
 * recognised and ignored. Device reports are merged into raw JSON maps, and those maps are turned
 * into immutable DeviceSnapshot objects published under a lock. Shade positions are converted
 * between the panel's percent-open and each device's own scale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;

namespace TriMesh.Core
{
    /// <summary>
    /// The whole conversation with a TriMesh bridge: one API connection, the JSON protocol on it,
    /// and a mirror of the bridge's devices. Work is marshalled through <see cref="Post"/> so that
    /// everything runs on one queue.
    /// </summary>
    public sealed class BridgeClient : IDisposable, IShadeCommands, IGroupCommands
    {
        /// <summary>
        /// How long after the socket opens the bridge has to send its hello before the status warns
        /// that it has not identified itself. The connection is kept open either way.
        /// </summary>
        public static readonly TimeSpan HelloTimeout = TimeSpan.FromSeconds(10);

        /// <summary>Long enough for a bridge to act on a shade and tell us, short enough that a quiet panel reads quickly.</summary>
        public static readonly TimeSpan CommandTimeout = TimeSpan.FromMilliseconds(2500);

        /// <summary>How often a quiet connection is checked.</summary>
        public static readonly TimeSpan PingEvery = TimeSpan.FromSeconds(4);

        /// <summary>
        /// How long the bridge may say nothing before this driver assumes the connection is gone and
        /// reconnects.
        /// </summary>
        public static readonly TimeSpan SilenceLimit = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Reconnect delays in seconds, picked by backoffStep. The first failure waits 2, then 5,
        /// then 10, and every failure after that waits 15, until a successful connect sets the step
        /// back to zero.
        /// </summary>
        private static readonly int[] Backoff = { 2, 5, 10, 15 };
        /// <summary>
        /// Longest traced message, in characters, before Clip cuts it short.
        /// </summary>
        private const int TraceLimit = 4000;

        private readonly ILog log;
        private readonly IWebSocketConnector connector;
        private readonly IScheduler scheduler;
        private readonly IWorkQueue queue;
        private readonly Action<Action> runBlocking;
        private readonly Func<CertificateCheck, CertificatePolicy> certificatePolicyFor;

        // Everything below is touched only from the work queue's thread. Connecting the socket is the
        // one thing done elsewhere (a thread pool) because connecting can genuinely take a while, and
        // its answer comes back as a post.
        private IWebSocket socket;
        /// <summary>
        /// Raised every time a socket is dropped or a connect begins. Posted callbacks capture the
        /// value they started with and do nothing if it has moved on.
        /// </summary>
        private int generation;
        /// <summary>
        /// Number of failures since the last good connect, capped at Backoff.Length.
        /// ScheduleReconnect uses it as a 1-based index into Backoff.
        /// </summary>
        private int backoffStep;
        /// <summary>
        /// Only ever increases, so command ids stay unique for the life of this object, across
        /// reconnects too.
        /// </summary>
        private int commandSeq;
        /// <summary>
        /// Set by Start and cleared by Teardown. While it is false, failures do not schedule a
        /// retry and Configure does not reconnect.
        /// </summary>
        private bool started;
        /// <summary>
        /// True only between a successful connect and the next DropSocket. Send refuses to write
        /// unless it is set, even when a socket object exists.
        /// </summary>
        private bool established;
        /// <summary>
        /// Queue-thread time of the last text from the bridge, whatever it said. PingTick compares
        /// it with SilenceLimit.
        /// </summary>
        private DateTime lastHeard;
        private IDisposable helloTimer;
        private IDisposable pingTimer;
        private IDisposable reconnectTimer;
        /// <summary>
        /// One command sent to the bridge and still waiting for a commandResult with its id. It
        /// finishes in exactly one of three ways: the result arrives, the CommandTimeout timer
        /// fires, or FailAllPending runs. Each path takes the entry out of pending first, so Done
        /// is called once.
        /// </summary>
        private sealed class PendingCommand
        {
            public string Target;
            public string Command;
            public Action<CommandResult> Done;
            public IDisposable Timer;
        }

        // Read from other threads; every write takes snapshotGate, which also replaces the whole map
        // at once, so a reader always sees one complete mirror of the bridge's devices rather than a
        // list that is half of one update and half of another.
        private readonly object snapshotGate = new object();
        /// <summary>
        /// These volatile fields are written on the queue thread and read by the public properties
        /// from any thread.
        /// </summary>
        private volatile string status = "";
        private volatile bool connected;
        private volatile bool haveDeviceList;
        private volatile BridgeIdentity identity;
        private volatile bool disposed;
        private BridgeSettings settings = new BridgeSettings();
        /// <summary>
        /// Raw JSON for each device, keyed by uid, exactly as the bridge last described it.
        /// Property updates are merged into these maps. Only the queue thread uses it.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, object>> devices =
            new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
        private readonly Dictionary<string, PendingCommand> pending =
            new Dictionary<string, PendingCommand>(StringComparer.Ordinal);
        /// <summary>
        /// The position scale this driver has decided on for each uid. Once a full description has
        /// given evidence, that decision holds until new evidence changes it.
        /// </summary>
        private readonly Dictionary<string, PositionScale> scales =
            new Dictionary<string, PositionScale>(StringComparer.Ordinal);
        /// <summary>
        /// Never changed in place. Each update builds a new dictionary and swaps the reference
        /// under snapshotGate, so a reader that copied the reference inside the lock holds a
        /// consistent set.
        /// </summary>
        private Dictionary<string, DeviceSnapshot> snapshots =
            new Dictionary<string, DeviceSnapshot>(StringComparer.Ordinal);

        /// <summary>
        /// Convenience constructor: a real connector and clock, with the default queue, thread-pool
        /// runner and certificate policy filled in by the main constructor.
        /// </summary>
        public BridgeClient(ILog log)
            : this(log, new WebSocketConnector(), new SystemScheduler(), null, null, null)
        {
        }

        /// <summary>
        /// Every dependency can be swapped so tests can drive timers, sockets and the queue by
        /// hand. Passing null for any of them gets the default.
        /// </summary>
        public BridgeClient(ILog log, IWebSocketConnector connector, IScheduler scheduler,
            IWorkQueue queue, Action<Action> runBlocking,
            Func<CertificateCheck, CertificatePolicy> certificatePolicyFor)
        {
            this.log = log ?? new NullLog();
            this.connector = connector ?? new WebSocketConnector();
            this.scheduler = scheduler ?? new SystemScheduler();
            // The default queue reports an exception thrown by posted work to the log, so a
            // failure inside one message handler is logged rather than left unreported.
            this.queue = queue ?? new SerialQueue(ex => this.log.Say("Internal error: " + ex));
            // Runs the blocking socket connect off the queue thread, so the queue keeps processing
            // while a connect hangs.
            this.runBlocking = runBlocking ?? (work => ThreadPool.QueueUserWorkItem(_ => work()));
            this.certificatePolicyFor = certificatePolicyFor ?? CertificatePolicy.For;
        }

        /// <summary>
        /// Every event is raised on the queue thread, through Raise. A handler that throws is
        /// logged and does not stop the driver, and no event is raised once Dispose has been
        /// called.
        /// </summary>
        public event Action<string> StatusChanged;
        public event Action<bool> ConnectedChanged;
        public event Action<BridgeIdentity> Identified;
        public event Action<string> ConnectFailed;
        public event Action<IList<DeviceSnapshot>> DeviceListReplaced;
        public event Action<DeviceSnapshot> DeviceChanged;
        public event Action<string> DeviceRemoved;

        /// <summary>What the driver last reported about its connection.</summary>
        public string Status { get { return status; } }
        public bool IsConnected { get { return connected; } }
        public bool HaveDeviceList { get { return haveDeviceList; } }

        /// <summary>Who the bridge says it is, once it has answered. Null until then.</summary>
        public BridgeIdentity Identity { get { return identity; } }

        /// <summary>When on, extra trace is put to the program log: a line for every decision the driver takes.</summary>
        public bool DebugMode { get; set; }

        /// <summary>
        /// When on, every message sent to the bridge and every message it sends back goes to the
        /// program log too, clipped if very long.
        /// </summary>
        public bool TraceTraffic { get; set; }

        /// <summary>Every device the bridge has reported, in uid order. Safe to read from any thread.</summary>
        public IList<DeviceSnapshot> Devices
        {
            get
            {
                // Sorted copies the values while the lock is held, so the caller gets its own
                // read-only list that later updates never change.
                lock (snapshotGate) return Sorted(snapshots.Values);
            }
        }

        public DeviceSnapshot Device(string uid)
        {
            // A null uid would make the dictionary lookup throw, so it is answered as "not
            // reported" instead.
            if (uid == null) return null;
            lock (snapshotGate)
            {
                DeviceSnapshot found;
                return snapshots.TryGetValue(uid, out found) ? found : null;
            }
        }

        /// <summary>This driver's own version, as sent in its user agent.</summary>
        public static string DriverVersion
        {
            get
            {
                // Reads the assembly's informational version. An assembly without that attribute
                // reports 0.0.0, and that value also goes into the user agent.
                var attribute = (System.Reflection.AssemblyInformationalVersionAttribute)Attribute.GetCustomAttribute(
                    typeof(BridgeClient).Assembly, typeof(System.Reflection.AssemblyInformationalVersionAttribute));
                return attribute != null ? attribute.InformationalVersion : "0.0.0";
            }
        }

        ///////////////////////////////////////////////////////////////////////
        // Configuration
        ///////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Changing where the bridge is, or which token identifies this panel, closes the connection
        /// and opens a fresh one straight away; a panel that is reconfigured should not sit out a
        /// back-off produced by trying the wrong bridge. Anything else takes effect at the next
        /// connection.
        /// </summary>
        public void Configure(BridgeSettings newSettings)
        {
            // Rejected on the calling thread so the caller sees the error. A null that got onto
            // the queue would only fail later, inside posted work.
            if (newSettings == null) throw new ArgumentNullException("newSettings");
            // The clone is taken before posting, so the queued work never reads the caller's
            // newSettings object.
            BridgeSettings copy = newSettings.Clone();
            Post(() =>
            {
                BridgeSettings previous = settings;
                settings = copy;
                // Before Start, the new settings are only stored, and the first Connect uses them.
                // SameConnectionAs decides whether the change needs a new socket.
                if (started && !previous.SameConnectionAs(copy))
                {
                    // A reconfigured panel starts its back-off again from the shortest delay.
                    backoffStep = 0;
                    Connect();
                }
            });
        }

        public void Start()
        {
            Post(() =>
            {
                // Calling Start twice is harmless: the second call finds started set and does
                // nothing.
                if (started) return;
                started = true;
                Connect();
            });
        }

        public void ReconnectNow()
        {
            Post(() =>
            {
                // Does nothing before Start or after Dispose's teardown, so it cannot bring a
                // stopped driver back to life.
                if (!started) return;
                log.Say("Reconnecting now, as asked.");
                backoffStep = 0;
                Connect();
            });
        }

        public void RefreshDevices()
        {
            Post(() =>
            {
                // The reply comes back as an initialDevices message, and OnInitialDevices rebuilds
                // the whole mirror from it. Send returns false when no connection is up.
                if (!Send(Message("getDevices", new Dictionary<string, object>())))
                    log.Say("Not connected to the bridge, so the device list cannot be refreshed.");
            });
        }

        ///////////////////////////////////////////////////////////////////////
        // Commands - work from any thread; the callback comes back on ours
        ///////////////////////////////////////////////////////////////////////

        public void Move(string uid, Direction direction, Action<CommandResult> done)
        {
            // Up and Down map to their words, and any other Direction value is sent as stop.
            var args = new Dictionary<string, object> { { "direction", DirectionWord(direction) } };
            Post(() => SendDeviceCommand(uid, "motor.move", args, done));
        }

        public void MoveTo(string uid, double percentOpen, Action<CommandResult> done)
        {
            // NaN and infinity cannot be clamped into meaning. They are refused through the queue,
            // so the callback still arrives on the queue thread like every other result.
            if (double.IsNaN(percentOpen) || double.IsInfinity(percentOpen))
            {
                Post(() => Complete(done, CommandResultKind.Refused, "not a position"));
                return;
            }
            // Out-of-range numbers are pulled into range rather than refused: 150 becomes 100, and
            // -5 becomes 0.
            double clamped = Math.Max(0, Math.Min(100, percentOpen));
            Post(() =>
            {
                // The scale is looked up inside the posted work, so it reflects the mirror when
                // the command is actually sent. For example, 30 percent open is converted for a
                // shade that counts 0 as open.
                var args = new Dictionary<string, object>
                    { { "position", DeviceSnapshot.FromPercentOpen(clamped, ScaleOf(uid)) } };
                SendDeviceCommand(uid, "motor.move", args, done);
            });
        }

        public void GroupMove(string protocol, string groupId, Direction direction, Action<CommandResult> done)
        {
            var args = new Dictionary<string, object> { { "direction", DirectionWord(direction) } };
            Post(() => SendGroupCommand(protocol, groupId, "motor.move", args, done));
        }

        /// <summary>
        /// Same checks as MoveTo. The difference is that the position must be converted once for
        /// every shade the bridge knows in the group.
        /// </summary>
        public void GroupMoveTo(string protocol, string groupId, double percentOpen, Action<CommandResult> done)
        {
            if (double.IsNaN(percentOpen) || double.IsInfinity(percentOpen))
            {
                Post(() => Complete(done, CommandResultKind.Refused, "not a position"));
                return;
            }
            double clamped = Math.Max(0, Math.Min(100, percentOpen));
            Post(() =>
            {
                bool mixed;
                // GroupScale looks at the mirrored shades in this protocol and group. If none are
                // known, it falls back to the protocol's default scale.
                PositionScale scale = GroupScale(protocol, groupId, out mixed);
                if (mixed)
                {
                    // One number cannot mean both ways round at once; sending it would drive half the
                    // shades the wrong way for this panel to see. Refuse rather than guess.
                    log.Say("Group " + groupId + " holds shades that count their position different ways round, "
                        + "so it cannot be sent one position.");
                    Complete(done, CommandResultKind.Refused,
                        "the shades in this group count their position different ways round; move them one at a time");
                    return;
                }
                var args = new Dictionary<string, object>
                    { { "position", DeviceSnapshot.FromPercentOpen(clamped, scale) } };
                SendGroupCommand(protocol, groupId, "motor.move", args, done);
            });
        }

        /// <summary>
        /// Safe to call more than once. The disposed flag is set at once, which also silences
        /// events and stops Connect straight away. The actual teardown waits its turn on the queue.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            // Teardown runs through the queue so it cannot race a message still being processed; by
            // the time it looks at started, nothing else is looking any more.
            Post(() => Teardown(CommandResultKind.ConnectionLost, "the driver stopped"));
        }

        ///////////////////////////////////////////////////////////////////////
        // Reading the mirror - what the consoles show
        ///////////////////////////////////////////////////////////////////////

        public string DescribeDevices()
        {
            // Reads the snapshot through Devices, which takes the lock. An empty list is worded
            // differently depending on whether any device list has ever arrived.
            IList<DeviceSnapshot> all = Devices;
            if (all.Count == 0)
                return haveDeviceList ? "The bridge has not reported any devices." : "No device list from the bridge yet.";
            var s = new StringBuilder();
            s.Append(all.Count).Append(" device(s) on this bridge:\n");
            foreach (DeviceSnapshot d in all)
                s.Append(string.Format(CultureInfo.InvariantCulture, "  {0,-34} {1,-22} {2,-11} {3,-9} {4}\n",
                    d.Uid, d.Label, d.Type.Length > 0 ? d.Type : "?", d.ProtocolLabel, d.CanDo()));
            return s.ToString();
        }

        public string DescribeShades()
        {
            var chosen = new List<DeviceSnapshot>();
            // Only devices whose snapshot says IsShade are listed. The rest of the mirror is
            // skipped.
            foreach (DeviceSnapshot d in Devices) if (d.IsShade) chosen.Add(d);
            if (chosen.Count == 0)
                return haveDeviceList ? "No shades on this bridge." : "No device list from the bridge yet.";
            var s = new StringBuilder();
            s.Append(chosen.Count).Append(" shade(s):\n");
            foreach (DeviceSnapshot d in chosen)
                s.Append(string.Format(CultureInfo.InvariantCulture, "  {0,-24} {1,-16} {2,-24} battery {3,-13} {4,-8} {5}\n",
                    d.Label, d.Room.Length > 0 ? d.Room : "(no room)", d.DescribePosition(), d.DescribeBattery(),
                    d.Availability.ToString().ToLowerInvariant(), d.Uid));
            return s.ToString();
        }

        public string DescribeDevice(string uid)
        {
            DeviceSnapshot d = Device(uid);
            // Shows the device's stored JSON as DeviceSnapshot renders it, or says the uid is
            // unknown.
            return d != null ? d.DescribeRaw() : "The bridge has not reported a device " + uid + ".";
        }

        ///////////////////////////////////////////////////////////////////////
        // The connection
        ///////////////////////////////////////////////////////////////////////

        private void Connect()
        {
            // Once disposed, nothing reconnects, including reconnect timers that were already
            // queued.
            if (disposed) return;
            // A pending back-off retry would only start yet another attempt, so it is cancelled
            // first.
            CancelTimer(ref reconnectTimer);
            // Starting a new connection abandons whatever is in hand; a command accepted a moment ago
            // must not hang around reporting lost forever once the panel has decided to retry.
            DropSocket(CommandResultKind.ConnectionLost, "reconnecting");

            string problem;
            // Checks the settings without touching the network. A null request means the settings
            // themselves are wrong, and the reason is in problem.
            WebSocketRequest request = BuildRequest(settings, certificatePolicyFor, out problem);
            if (request == null)
            {
                // Nothing can connect until the settings are right; say what is wrong and wait for
                // Configure rather than retrying a mistake.
                SetStatus(problem);
                Raise(ConnectFailed, problem);
                return;
            }

            // DropSocket above has already moved the generation on. Incrementing once more gives
            // this attempt a number of its own, which the worker carries back to ConnectFinished.
            int gen = ++generation;
            string address = BridgeSettings.Trim(settings.Address);
            bool checkCert = settings.CertificateCheck == CertificateCheck.SiCertificate;
            SetStatus("Connecting to " + address + "...");
            Debug("connecting to " + request.Host + ":" + request.Port.ToString(CultureInfo.InvariantCulture)
                + (checkCert ? " (checking the SI certificate)" : " (certificate check off)"));
            // The connect blocks, so it runs through runBlocking and posts its outcome to the
            // queue. Exceptions are caught here so that a failure also comes back as a post.
            runBlocking(() =>
            {
                IWebSocket ws = null;
                Exception failure = null;
                try
                {
                    ws = connector.Connect(request);
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
                Post(() => ConnectFinished(gen, address, ws, failure));
            });
        }

        private void ConnectFinished(int gen, string address, IWebSocket ws, Exception failure)
        {
            // A newer attempt or Dispose got in while this connect was running. A socket that did
            // open is closed here, since nothing else holds a reference to it.
            if (gen != generation || disposed)
            {
                if (ws != null) ws.Close();
                return;
            }
            if (ws == null)
            {
                // Failures the connector classifies as ConnectFailure get an installer-readable
                // sentence. Anything else is reported with its raw exception message.
                ConnectFailure typed = failure as ConnectFailure;
                Debug("connection failed: " + (failure != null ? failure.Message : "no reason given"));
                string text = typed != null
                    ? DescribeFailure(typed, address)
                    : "Could not connect to the bridge at " + address + " (" + (failure != null ? failure.Message : "no reason given") + ").";
                SetStatus(text);
                Raise(ConnectFailed, text);
                // Network failures are retried after a back-off, unlike bad settings, which wait
                // for Configure.
                ScheduleReconnect();
                return;
            }

            socket = ws;
            established = true;
            backoffStep = 0;
            // Starts the silence clock from the moment of connecting. Otherwise the first ping
            // could find a stale time from an earlier connection and drop the socket at once.
            lastHeard = scheduler.UtcNow;
            SetConnected(true);
            if (ws.CertificateNote != null) log.Say("Certificate: " + ws.CertificateNote);
            SetStatus("Connected - waiting for the bridge");
            // Both socket callbacks post onto the queue carrying this connection's generation.
            // Text or a close from an old socket arriving late is then ignored.
            ws.Start(text => Post(() => OnText(gen, text)), why => Post(() => OnClosed(gen, why)));
            helloTimer = scheduler.Schedule(HelloTimeout, () => Post(() =>
            {
                // Only warns if this same connection is still up and no hello has set identity.
                // OnHello also cancels this timer when it arrives in time.
                if (gen == generation && established && identity == null)
                    SetStatus("Connected, but the bridge has not identified itself. Check the bridge firmware version.");
            }));
            SchedulePing(gen);
        }

        private void OnClosed(int gen, string why)
        {
            // A close from a socket that has already been replaced is ignored, so it cannot cut
            // the current connection.
            if (gen != generation) return;
            Debug("connection closed: " + why);
            LoseConnection();
        }

        private void LoseConnection()
        {
            // Read before DropSocket clears it, because the status line should only say "lost" if
            // a connection had actually been up.
            bool wasUp = established;
            DropSocket(CommandResultKind.ConnectionLost, "the connection to the bridge dropped before it answered");
            if (wasUp) SetStatus("Lost the connection to the bridge. Trying again.");
            ScheduleReconnect();
        }

        private void DropSocket(CommandResultKind pendingOutcome, string why)
        {
            // Moving the generation on makes every queued callback from the old socket or its
            // timers return without acting.
            generation++;   // anything still on its way from the old connection is stale now
            CancelTimer(ref helloTimer);
            CancelTimer(ref pingTimer);
            if (socket != null)
            {
                IWebSocket old = socket;
                socket = null;
                // The field is cleared before Close. Anything reached from Close then sees no
                // socket and cannot send through the old one.
                old.Close();
            }
            established = false;
            identity = null;
            SetConnected(false);
            // Every command still waiting is answered with pendingOutcome, so no callback is left
            // waiting for a reply that cannot come.
            FailAllPending(pendingOutcome, why);
        }

        private void Teardown(CommandResultKind pendingOutcome, string why)
        {
            CancelTimer(ref reconnectTimer);
            DropSocket(pendingOutcome, why);
            // Cleared after DropSocket, so a later ScheduleReconnect does nothing, whichever path
            // calls it.
            started = false;
        }

        private void ScheduleReconnect()
        {
            if (disposed || !started) return;
            // Trace of the delays: after a reset to 0 the first failure makes the step 1 and waits
            // Backoff[0] = 2 seconds. The fourth and later failures hold the step at 4 and wait 15
            // seconds.
            backoffStep = Math.Min(backoffStep + 1, Backoff.Length);
            int seconds = Backoff[backoffStep - 1];
            Debug("retrying in " + seconds.ToString(CultureInfo.InvariantCulture) + " seconds");
            CancelTimer(ref reconnectTimer);
            reconnectTimer = scheduler.Schedule(TimeSpan.FromSeconds(seconds), () => Post(() =>
            {
                // The timer has fired, so the field is cleared. Connect's CancelTimer then has
                // nothing left to dispose.
                reconnectTimer = null;
                if (started && !disposed) Connect();
            }));
        }

        private void SchedulePing(int gen)
        {
            CancelTimer(ref pingTimer);
            // Runs once per tick. Each PingTick that passes its checks arms the next one, so the
            // pings stop by themselves once the generation changes.
            pingTimer = scheduler.Schedule(PingEvery, () => Post(() => PingTick(gen)));
        }

        private void PingTick(int gen)
        {
            if (gen != generation || !established) return;
            TimeSpan silence = scheduler.UtcNow - lastHeard;
            // Any text at all counts as hearing from the bridge, including pongs. A bridge that
            // stops answering pings is dropped once more than 10 seconds pass. Because the check
            // runs every 4 seconds, that is noticed 12 seconds after the last message.
            if (silence > SilenceLimit)
            {
                log.Say("No word from the bridge for " + ((int)silence.TotalSeconds).ToString(CultureInfo.InvariantCulture)
                    + " seconds. Reconnecting.");
                LoseConnection();
                return;
            }
            Send(Message("ping", new Dictionary<string, object>()));
            SchedulePing(gen);
        }

        /// <summary>
        /// Everything the socket itself needs, or null with a problem report if the settings cannot
        /// be turned into one. It does not touch the network.
        /// </summary>
        internal static WebSocketRequest BuildRequest(BridgeSettings s,
            Func<CertificateCheck, CertificatePolicy> policyFor, out string problem)
        {
            string host;
            int port;
            // A non-null problem means nothing could be built from the settings. Host and port are
            // only used when problem is null.
            problem = CheckSettings(s, out host, out port);
            if (problem != null) return null;
            return new WebSocketRequest
            {
                Host = host,
                Port = port,
                Path = "/api/ws",
                BearerToken = BridgeSettings.Trim(s.Token),
                UserAgent = "SI-TriMesh-Crestron/" + DriverVersion,
                Certificates = (policyFor ?? CertificatePolicy.For)(s.CertificateCheck)
            };
        }

        /// <summary>
        /// Turns the two user-typed settings into something the socket can use, or explains what is
        /// wrong with them. Kept separate from the socket so the rules can be tested without one.
        /// Strict where guessing would be dangerous: a token glued to a wrapped line contains a space
        /// the bridge can never match, and an address that escaped into a URL would connect somewhere
        /// else without saying so.
        /// </summary>
        internal static string CheckSettings(BridgeSettings s, out string host, out int port)
        {
            // The address is checked first. Its message is returned alone, and the token is only
            // checked when the address passes.
            return CheckAddress(s.Address, out host, out port) ?? CheckToken(s.Token);
        }

        /// <summary>
        /// Turns what was typed into the Bridge Address setting into the host and port the socket
        /// uses, or says what is wrong with it.
        /// </summary>
        internal static string CheckAddress(string typed, out string host, out int port)
        {
            host = null;
            // 443 stays the port unless a valid host:port form replaces it.
            port = 443;
            string address = BridgeSettings.Trim(typed);
            if (address.Length == 0) return "Enter the Bridge Address to get started.";
            // Rejects anything with a scheme or a path, so a pasted URL is reported as wrong
            // rather than partly used.
            if (address.IndexOf("://", StringComparison.Ordinal) >= 0)
                return "Bridge Address should be just the address, with no https:// or wss:// in front of it.";
            if (address.IndexOf('/') >= 0)
                return "Bridge Address should be just the address, with no / in it.";
            foreach (char c in address)
                if (char.IsWhiteSpace(c)) return "Bridge Address has a space in it.";

            host = address;
            int colon = address.IndexOf(':');
            // Exactly one colon means host:port; more than one is a bare IPv6 address.
            if (colon >= 0 && colon == address.LastIndexOf(':'))
            {
                int parsedPort;
                // NumberStyles.None allows digits only, so a sign, spaces or an empty port after
                // the colon all fail. Port 0 and anything above 65535 are refused as well.
                if (!int.TryParse(address.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out parsedPort)
                    || parsedPort < 1 || parsedPort > 65535)
                    return "Bridge Address has a port number that is not valid. Most bridges need just the IP address.";
                host = address.Substring(0, colon);
                port = parsedPort;
                // An address such as :8080 parses a port but leaves no host, so it is treated as
                // if nothing had been entered.
                if (host.Length == 0) return "Enter the Bridge Address to get started.";
            }
            return null;
        }

        /// <summary>
        /// Checks the bridge-issued API Token: it must be present, and it must not contain whitespace
        /// or control characters, which would silently break the match on the bridge side.
        /// </summary>
        internal static string CheckToken(string typed)
        {
            string token = BridgeSettings.Trim(typed);
            if (token.Length == 0) return "Enter the API Token from the bridge web interface.";
            foreach (char c in token)
                if (char.IsWhiteSpace(c) || char.IsControl(c))
                    return "The API Token has a space or line break in it. Copy it again from the bridge web interface.";
            return null;
        }

        /// <summary>Turns a typed socket failure into the kind of sentence a panel shows an installer.</summary>
        internal static string DescribeFailure(ConnectFailure f, string address)
        {
            switch (f.Kind)
            {
                case ConnectFailureKind.NameNotFound:
                    return "Could not find " + address + " on the network. Enter the bridge's IP address instead.";
                case ConnectFailureKind.Unreachable:
                case ConnectFailureKind.TimedOut:
                    return "Could not reach the bridge at " + address + ". Check the address, the network, and that the bridge is powered on.";
                case ConnectFailureKind.NoAnswer:
                case ConnectFailureKind.Closed:
                    return "Reached the bridge at " + address + " but it did not answer the connection request.";
                case ConnectFailureKind.CertificateRejected:
                    return "Could not confirm the bridge's security certificate: " + f.Message
                        + ". If this is a TriMesh bridge, set Certificate Check to Off to connect, and tell SI Support the bridge firmware version.";
                case ConnectFailureKind.SecureConnectionFailed:
                    return "Could not set up a secure connection with the bridge at " + address + " (" + f.Message + ").";
                case ConnectFailureKind.HttpStatus:
                    // 401 and 403 both mean the token was not accepted, and 404 means the path is
                    // not there. Any other status is reported by its number.
                    if (f.HttpStatus == 401 || f.HttpStatus == 403)
                        return "The bridge refused this API Token. Create a new token in the bridge web interface and paste it into the API Token field.";
                    if (f.HttpStatus == 404)
                        return "The bridge answered but does not offer the API at /api/ws. Check the bridge firmware version.";
                    return "The bridge answered with HTTP " + f.HttpStatus.ToString(CultureInfo.InvariantCulture) + " instead of accepting the connection.";
                case ConnectFailureKind.NotAWebSocket:
                    return "Something answered at " + address + ", but not a TriMesh bridge's API. Check the Bridge Address.";
                default:
                    return "Could not connect to the bridge at " + address + " (" + f.Message + ").";
            }
        }

        private static Dictionary<string, object> Message(string type, object payload)
        {
            return new Dictionary<string, object> { { "type", type }, { "payload", payload } };
        }

        private bool Send(Dictionary<string, object> msg)
        {
            // A message sent while no connection is established is dropped and only traced.
            // Callers find out through the false result.
            if (socket == null || !established)
            {
                Debug("not connected, dropping " + Json.AsString(msg["type"]));
                return false;
            }
            string text = Json.Write(msg);
            if (TraceTraffic) log.Debug("TX " + Clip(text));
            // A false from SendText is only traced here. The command callers then report
            // NotConnected.
            if (socket.SendText(text)) return true;
            Debug("send failed; the connection is going down");
            return false;
        }

        private string NextCommandId()
        {
            commandSeq++;
            // The ids run cr-1, cr-2, and so on. They are the keys OnCommandResult uses to find
            // the waiting callback.
            return "cr-" + commandSeq.ToString(CultureInfo.InvariantCulture);
        }

        private void SendDeviceCommand(string uid, string command, Dictionary<string, object> args, Action<CommandResult> done)
        {
            if (string.IsNullOrEmpty(uid))
            {
                Complete(done, CommandResultKind.Refused, "no device given");
                return;
            }
            string id = NextCommandId();
            var envelope = new Dictionary<string, object>
            {
                { "id", id },
                { "deviceUid", uid },
                { "command", command },
                { "args", args }
            };
            // If the send fails, the command is never tracked, so it is answered once with
            // NotConnected and no timer is started.
            if (!Send(Message("deviceCommand", envelope)))
            {
                Complete(done, CommandResultKind.NotConnected, "not connected to the bridge");
                return;
            }
            Track(id, uid, command, done);
        }

        private void SendGroupCommand(string protocol, string groupId, string command,
            Dictionary<string, object> args, Action<CommandResult> done)
        {
            if (string.IsNullOrEmpty(groupId) || string.IsNullOrEmpty(protocol))
            {
                Complete(done, CommandResultKind.Refused, "no group given");
                return;
            }
            string id = NextCommandId();
            var envelope = new Dictionary<string, object>
            {
                { "id", id },
                { "protocol", protocol },
                { "groupId", groupId },
                { "command", command },
                { "args", args }
            };
            if (!Send(Message("groupCommand", envelope)))
            {
                Complete(done, CommandResultKind.NotConnected, "not connected to the bridge");
                return;
            }
            // The target string exists only for log lines. Group commands are tracked like device
            // commands, keyed by id.
            Track(id, "group " + groupId, command, done);
        }

        private void Track(string id, string target, string command, Action<CommandResult> done)
        {
            var pendingCommand = new PendingCommand { Target = target, Command = command, Done = done };
            // Ids are never reused, so this assignment never replaces a live entry.
            pending[id] = pendingCommand;
            pendingCommand.Timer = scheduler.Schedule(CommandTimeout, () => Post(() =>
            {
                PendingCommand found;
                // The result or a teardown may have finished this command while the timeout was
                // still on its way through the queue. Finding no entry means it is already
                // answered.
                if (!pending.TryGetValue(id, out found)) return;
                pending.Remove(id);
                Debug("no answer for " + found.Command + " on " + found.Target + " - treating as accepted");
                // The bridge has no duty to answer within 2.5 seconds. Silence is reported as
                // AssumedAccepted, separate from Accepted, which needs an explicit ok.
                Complete(found.Done, CommandResultKind.AssumedAccepted, null);
            }));
        }

        private void FailAllPending(CommandResultKind kind, string why)
        {
            if (pending.Count == 0) return;
            // The list is copied and pending is emptied before any callback runs, so the callbacks
            // never see a half-cleared map.
            var waiting = new List<PendingCommand>(pending.Values);
            pending.Clear();
            foreach (PendingCommand p in waiting)
            {
                if (p.Timer != null) p.Timer.Dispose();
                Complete(p.Done, kind, why);
            }
        }

        private void Complete(Action<CommandResult> done, CommandResultKind kind, string error)
        {
            if (done == null) return;
            // A throwing callback is logged and swallowed, so it cannot abort teardown or the
            // handling of other results.
            try { done(new CommandResult(kind, error)); }
            catch (Exception ex) { log.Say("Internal error after a command: " + ex.Message); }
        }

        private static string DirectionWord(Direction d)
        {
            switch (d)
            {
                case Direction.Up: return "up";
                case Direction.Down: return "down";
                default: return "stop";
            }
        }

        private void OnText(int gen, string text)
        {
            // Text from a superseded socket is dropped here before it can touch lastHeard or the
            // mirror.
            if (gen != generation) return;
            // Updated before parsing, so even text that cannot be read counts as proof the
            // connection is alive.
            lastHeard = scheduler.UtcNow;
            if (TraceTraffic) log.Debug("RX " + Clip(text));
            Dictionary<string, object> msg;
            try { msg = Json.AsObject(Json.Parse(text)); }
            catch (JsonFormatException ex)
            {
                Debug("could not read a message from the bridge: " + ex.Message);
                return;
            }
            // Well-formed JSON that is not an object, such as an array or a number, is ignored
            // too.
            if (msg == null) { Debug("could not read a message from the bridge: not an object"); return; }
            string type = Json.AsString(Json.Select(msg, "type")) ?? "";
            switch (type)
            {
                case "hello": OnHello(msg); break;
                case "initialDevices": OnInitialDevices(msg); break;
                case "deviceUpdated": OnDeviceUpdated(msg); break;
                case "devicePropertiesUpdated": OnDevicePropertiesUpdated(msg); break;
                case "deviceRemoved": OnDeviceRemoved(msg); break;
                case "commandResult": OnCommandResult(msg); break;
                case "updateFailure": OnUpdateFailure(msg); break;
                case "pong": break;
                default:
                    // Unknown types are traced, cut to 300 characters, and otherwise ignored, so
                    // newer bridges can add messages without breaking this driver.
                    Debug("ignoring message type " + (type.Length > 0 ? type : "(none)") + ": "
                        + (text.Length <= 300 ? text : text.Substring(0, 300) + "..."));
                    break;
            }
        }

        private void OnHello(Dictionary<string, object> msg)
        {
            object payload = Json.Select(msg, "payload");
            // Each field is read separately, so missing ones stay null rather than failing the
            // hello.
            var who = new BridgeIdentity
            {
                SchemaVersion = Json.AsNumber(Json.Select(payload, "schemaVersion")),
                BridgeVersion = Json.AsString(Json.Select(payload, "bridgeVersion")),
                TokenName = Json.AsString(Json.Select(payload, "tokenName")),
                Hostname = Json.AsString(Json.Select(payload, "hostname"))
            };
            identity = who;
            CancelTimer(ref helloTimer);
            log.Say("Bridge: " + who.Describe());
            // Only a newer schema is worth a warning. A missing version, or version 1, is accepted
            // without comment.
            if (who.SchemaVersion.HasValue && who.SchemaVersion.Value > 1)
                log.Say("This bridge speaks API version " + who.SchemaVersion.Value.ToString(CultureInfo.InvariantCulture)
                    + "; this driver was written for version 1"
                    + ". If anything misbehaves, check for a newer driver.");
            Raise(Identified, who);
            SetStatus("Connected");
        }

        private void OnInitialDevices(Dictionary<string, object> msg)
        {
            Dictionary<string, object> all = Json.AsObject(Json.Select(msg, "payload"));
            // A malformed list leaves the current mirror exactly as it was.
            if (all == null) { Debug("device list was not a map; ignored"); return; }
            devices.Clear();
            foreach (KeyValuePair<string, object> entry in all)
            {
                Dictionary<string, object> dev = Json.AsObject(entry.Value);
                if (dev == null) continue;
                // A device entry that omits its own uid is given the map key as its uid.
                if (Json.AsString(Json.Select(dev, "uid")) == null) dev["uid"] = entry.Key;
                devices[entry.Key] = dev;
            }
            haveDeviceList = true;
            // A full list brings full descriptions, so SettleScale may read new scale evidence
            // from each device.
            RebuildSnapshots(fullDescriptions: true);
            int shades = 0;
            foreach (DeviceSnapshot d in Devices) if (d.IsShade) shades++;
            log.Say("Bridge has " + shades.ToString(CultureInfo.InvariantCulture) + " shade(s) among "
                + devices.Count.ToString(CultureInfo.InvariantCulture) + " device(s).");
            RaiseListReplaced();
        }

        private void OnDeviceUpdated(Dictionary<string, object> msg)
        {
            Dictionary<string, object> dev = Json.AsObject(Json.Select(msg, "payload"));
            string uid = dev == null ? null : Json.AsString(Json.Select(dev, "uid"));
            if (uid == null) return;
            // A deviceUpdated payload replaces the stored map outright rather than merging into
            // it.
            devices[uid] = dev;
            UpdateSnapshot(uid, fullDescription: true);
        }

        private void OnDevicePropertiesUpdated(Dictionary<string, object> msg)
        {
            object payload = Json.Select(msg, "payload");
            string uid = Json.AsString(Json.Select(payload, "uid"));
            if (uid == null) return;
            Dictionary<string, object> dev;
            // A partial update for a uid not in the mirror cannot be applied, so it waits for a
            // full description.
            if (!devices.TryGetValue(uid, out dev))
            {
                Debug("properties for a device we have not seen: " + uid);
                return;
            }

            Dictionary<string, object> props = Json.AsObject(Json.Select(dev, "properties"));
            if (props == null)
            {
                // A device stored without a properties map gets an empty one, so the merge below
                // always has a target.
                props = new Dictionary<string, object>(StringComparer.Ordinal);
                dev["properties"] = props;
            }
            Dictionary<string, object> changed = Json.AsObject(Json.Select(payload, "properties"));
            // Only the keys that were sent are overwritten. Properties the update leaves out keep
            // their earlier values.
            if (changed != null)
                foreach (KeyValuePair<string, object> p in changed) props[p.Key] = p.Value;

            // raw readings are folded into the device's _raw map so there is one place to look.
            Dictionary<string, object> raw = Json.AsObject(Json.Select(payload, "raw"));
            if (raw != null)
            {
                Dictionary<string, object> rawMap = Json.AsObject(Json.Select(props, "_raw"));
                if (rawMap == null)
                {
                    rawMap = new Dictionary<string, object>(StringComparer.Ordinal);
                    props["_raw"] = rawMap;
                }
                // Raw values merge key by key too. A later raw reading replaces only what it
                // carries.
                foreach (KeyValuePair<string, object> p in raw) rawMap[p.Key] = p.Value;
            }

            // A partial update carries no scale evidence, so the decided scale cannot change here.
            UpdateSnapshot(uid, fullDescription: false);
        }

        private void OnDeviceRemoved(Dictionary<string, object> msg)
        {
            // payload.uid first; failing that, the uid is built from the protocol and device id.
            string uid = Json.AsString(Json.Select(msg, "payload", "uid"));
            if (uid == null)
            {
                string protocol = Json.AsString(Json.Select(msg, "protocol"))
                    ?? Json.AsString(Json.Select(msg, "payload", "protocol"));
                object deviceId = Json.Select(msg, "extra", "deviceID")
                    ?? Json.Select(msg, "payload", "extra", "deviceID");
                // For example, protocol p and device id 12 give the uid p-12. If either part is
                // missing, the message is ignored.
                if (protocol != null && deviceId != null)
                    uid = protocol + "-" + Convert.ToString(deviceId, CultureInfo.InvariantCulture);
            }
            // A uid the mirror does not hold is ignored, so a repeated removal raises nothing.
            if (uid == null || !devices.Remove(uid)) return;
            scales.Remove(uid);
            lock (snapshotGate)
            {
                var next = new Dictionary<string, DeviceSnapshot>(snapshots, StringComparer.Ordinal);
                next.Remove(uid);
                snapshots = next;
            }
            log.Say("Device removed from the bridge: " + uid);
            Raise(DeviceRemoved, uid);
        }

        private void OnCommandResult(Dictionary<string, object> msg)
        {
            object payload = Json.Select(msg, "payload");
            string id = Json.AsString(Json.Select(payload, "id"));
            if (id == null) return;
            PendingCommand found;
            // Ids not in pending, because the command timed out, was failed, or came from
            // elsewhere, are ignored. Then a late answer cannot call a callback a second time.
            if (!pending.TryGetValue(id, out found)) return;
            pending.Remove(id);
            if (found.Timer != null) found.Timer.Dispose();
            // Only a JSON true counts as success. A missing or non-boolean ok is a refusal, with
            // the bridge's error text or "no reason given".
            if (Json.AsBool(Json.Select(payload, "ok")) == true)
            {
                Debug(found.Command + " accepted for " + found.Target);
                Complete(found.Done, CommandResultKind.Accepted, null);
            }
            else
            {
                string why = Json.AsString(Json.Select(payload, "error")) ?? "no reason given";
                log.Say("Bridge refused " + found.Command + " on " + found.Target + ": " + why);
                Complete(found.Done, CommandResultKind.Refused, why);
            }
        }

        private void OnUpdateFailure(Dictionary<string, object> msg)
        {
            // The payload is plain words. Another panel may be issuing the same command at the same
            // moment, so this says something went wrong without assuming it was this one.
            string words = Json.AsString(Json.Select(msg, "payload")) ?? "the bridge reported a failure";
            log.Say("Bridge reported: " + words);
        }

        ///////////////////////////////////////////////////////////////////////
        // Mirrors
        ///////////////////////////////////////////////////////////////////////

        private void RebuildSnapshots(bool fullDescriptions)
        {
            var next = new Dictionary<string, DeviceSnapshot>(StringComparer.Ordinal);
            // The new dictionary is built outside the lock, and only the swap happens inside it,
            // so readers never wait on the conversion work.
            foreach (KeyValuePair<string, Dictionary<string, object>> entry in devices)
                next[entry.Key] = DeviceSnapshot.From(entry.Value, SettleScale(entry.Key, entry.Value, fullDescriptions));
            lock (snapshotGate) snapshots = next;
        }

        private void UpdateSnapshot(string uid, bool fullDescription)
        {
            Dictionary<string, object> dev;
            if (!devices.TryGetValue(uid, out dev)) return;
            // The scale is settled before the snapshot is built, and the snapshot is built with
            // that result.
            DeviceSnapshot snap = DeviceSnapshot.From(dev, SettleScale(uid, dev, fullDescription));
            lock (snapshotGate)
            {
                var next = new Dictionary<string, DeviceSnapshot>(snapshots, StringComparer.Ordinal);
                next[uid] = snap;
                snapshots = next;
            }
            Raise(DeviceChanged, snap);
        }

        private PositionScale SettleScale(string uid, Dictionary<string, object> dev, bool fullDescription)
        {
            // Scale evidence is trusted only from a full description. If there is none, the
            // earlier decision stands, and a device never decided gets its protocol's default.
            PositionScale? evidence = fullDescription ? DeviceSnapshot.ScaleEvidence(dev) : null;
            PositionScale known;
            bool had = scales.TryGetValue(uid, out known);
            PositionScale settled = evidence ?? (had ? known : DeviceSnapshot.DefaultScale(Json.AsString(Json.Select(dev, "protocol"))));
            // Logged only on a first decision that needs turning round, or on a real change.
            // Repeated updates that agree stay quiet.
            if (!had || known != settled)
            {
                scales[uid] = settled;
                string label = Json.AsString(Json.Select(dev, "display", "label"));
                string who = string.IsNullOrEmpty(label) ? uid : label + " (" + uid + ")";
                if (settled == PositionScale.PercentClosed)
                    log.Say(who + " counts 0 as open, so the driver turns its position round: 100 means open for every shade.");
                else if (had)
                    log.Say(who + " now counts 100 as open, so the driver no longer turns its position round.");
            }
            return settled;
        }

        /// <summary>
        /// How to send this device one. A decision this driver has made about a device is the last
        /// word; one it has never seen is decided by how its protocol counts.
        /// </summary>
        private PositionScale ScaleOf(string uid)
        {
            DeviceSnapshot snap = Device(uid);
            // A device in the mirror uses the scale reported on its snapshot. An unknown uid is
            // guessed from the text before its first dash, so p-12 is treated as protocol p.
            if (snap != null) return snap.ReportedScale;
            int dash = uid == null ? -1 : uid.IndexOf('-');
            // A uid with no dash, or one starting with a dash, passes an empty protocol to
            // DefaultScale.
            return DeviceSnapshot.DefaultScale(dash > 0 ? uid.Substring(0, dash) : "");
        }

        private PositionScale GroupScale(string protocol, string groupId, out bool mixed)
        {
            mixed = false;
            PositionScale? seen = null;
            foreach (DeviceSnapshot d in Devices)
            {
                // Only shades are counted, from the same protocol and listing this group.
                if (d.Protocol != protocol || !d.IsShade || !d.Groups.Contains(groupId)) continue;
                // The first matching shade sets the scale, and any later one that differs marks
                // the group as mixed. The loop keeps going after that, and the returned scale is
                // the first one seen.
                if (seen == null) seen = d.ReportedScale;
                else if (seen.Value != d.ReportedScale) mixed = true;
            }
            return seen ?? DeviceSnapshot.DefaultScale(protocol);
        }

        private void RaiseListReplaced()
        {
            Raise(DeviceListReplaced, Devices);
        }

        private static IList<DeviceSnapshot> Sorted(IEnumerable<DeviceSnapshot> items)
        {
            var list = new List<DeviceSnapshot>(items);
            // Ordinal comparison gives the same order whatever the panel's culture is.
            list.Sort((a, b) => string.CompareOrdinal(a.Uid, b.Uid));
            return list.AsReadOnly();
        }

        ///////////////////////////////////////////////////////////////////////
        // Plumbing
        ///////////////////////////////////////////////////////////////////////

        private void SetStatus(string text)
        {
            // Reporting the same text again is skipped, so repeated failures do not flood the log
            // or the event.
            if (status == text) return;
            status = text;
            log.Say(text);
            Raise(StatusChanged, text);
        }

        private void SetConnected(bool value)
        {
            // Fires only when the value actually changes, so DropSocket can call this freely.
            if (connected == value) return;
            connected = value;
            Raise(ConnectedChanged, value);
        }

        private void Raise<T>(Action<T> handler, T value)
        {
            // Once disposed, events stop immediately, even while the teardown is still waiting on
            // the queue.
            if (handler == null || disposed) return;
            try { handler(value); }
            catch (Exception ex) { log.Say("Internal error in a handler: " + ex.Message); }
        }

        private void Post(Action work)
        {
            queue.Post(work);
        }

        private void Debug(string text)
        {
            if (DebugMode) log.Debug(text);
        }

        private static void CancelTimer(ref IDisposable timer)
        {
            if (timer == null) return;
            timer.Dispose();
            timer = null;
        }

        private static string Clip(string text)
        {
            // For example, a 4100-character message keeps its first 4000 characters and adds a
            // note that 100 more were cut.
            return text.Length <= TraceLimit ? text : text.Substring(0, TraceLimit) + "... ("
                + (text.Length - TraceLimit).ToString(CultureInfo.InvariantCulture) + " more characters)";
        }
    }
}
