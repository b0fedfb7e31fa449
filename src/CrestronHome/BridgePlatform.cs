using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using TriMesh.Core;

namespace TriMesh.CrestronHome
{
    /// <summary>
    /// The Crestron Home driver for the bridge. The protocol, the state tracking and the commands
    /// live in TriMesh.Core; shades and groups arrive from there, and each becomes a child device
    /// with its own page.
    /// </summary>
    public sealed class BridgePlatform : ReflectedAttributeDriverEntity
    {
        /// <summary>
        /// How long an edited list of shades is left alone before it is written out, as opposed to
        /// writing it out once for every name typed.
        /// </summary>
        private static readonly TimeSpan SaveListAfter = TimeSpan.FromSeconds(10);

        /// <summary>
        /// How long a new shade level is left alone before it is written out. A shade reports its
        /// level every few seconds while it is moving, which is far too often to write the list
        /// over and over.
        /// </summary>
        private static readonly TimeSpan SaveLevelsAfter = TimeSpan.FromMinutes(10);

        /// <summary>One device waiting to be added to Crestron Home, together with who must hear about it.</summary>
        private sealed class Arrival
        {
            public string Id;
            public string Name;
            public bool IsGroup;
            public ShadeDevice Device;
            public PlatformManagedDevice Listing;
            public Action Remember;
            public Action Afterwards;
        }

        // The configuration items this driver reads.
        internal const string AddressItem = "_Host_";
        internal const string PortItem = "_Port_";
        internal const string TokenItem = "ApiToken";
        internal const string CertificateItem = "CertificateCheck";
        internal const string RetiredShowTroyItem = "ShowTroy";
        internal const string KnownShadesItem = "KnownShades";

        /// <summary>The only name a bridge connection step goes by.</summary>
        internal const string ConnectionStep = "Connection";

        /// <summary>The two values a certificate choice can hold.</summary>
        internal const string CertificateOn = "SI Certificate";
        internal const string CertificateOff = "Off";

        private const string Manufacturer = "DradeTra";

        /// <summary>The bridge normally speaks HTTPS on the standard port.</summary>
        private const int BridgeSecurePort = 443;

        private readonly string dataDirectory;
        private readonly CrestronLog log;
        private readonly SystemScheduler scheduler = new SystemScheduler();
        private readonly SerialQueue work;

        private readonly IComponentLogger shadeLogger;
        private readonly BridgeClient bridge;
        private readonly ShadeDirectory directory;
        private readonly GroupDirectory groups;
        private readonly KnownShades known;

        // applyGate lets one settings change run at a time; settingsGate guards the settings fields below.
        private readonly object applyGate = new object();
        private readonly object settingsGate = new object();

        // Dispose and the actions that save the list must not race on the timer or the saved copy.
        private readonly object saveGate = new object();

        // Guarded by settingsGate.
        private BridgeSettings settings = new BridgeSettings();
        private string typedAddress = "";
        private int typedPort = BridgeSecurePort;

        private bool configured;          // Set once settings have been applied.
        private bool started;             // The first successful Apply starts the connection.
        private IDisposable saveTimer;    // Pending save of the known shades, if any.
        private DateTime saveDue;         // When that save is due.
        private string lastSaved;         // The list text last written, so nothing runs needlessly.

        // The shades Crestron Home is holding, by id, and the arrivals not yet acted on. The
        // arrivals are gathered on the work queue and added together.
        private readonly Dictionary<string, ShadeDevice> children = new Dictionary<string, ShadeDevice>(StringComparer.Ordinal);
        private List<ShadeTracker> arrivingShades = new List<ShadeTracker>();
        private List<GroupTracker> arrivingGroups = new List<GroupTracker>();
        private bool arrivalPosted;

        private volatile bool disposed;
        private bool pageMissingLogged;
        private volatile bool online;                 // What this device's connection indicators report.
        private string lastWarning;

        // The children listed to Crestron Home, replaced whole on every change.
        private volatile IDictionary<string, PlatformManagedDevice> managedDevices
            = new Dictionary<string, PlatformManagedDevice>();

        // Replaced whole on every change; empty while the bridge is connected.
        private volatile ICollection<ErrorIndicatorDeviceErrorCode> errorCodes
            = new ErrorIndicatorDeviceErrorCode[0];

        /// <param name="args">
        /// Identifies this controller and supplies the logger and the data directory.
        /// </param>
        /// <param name="resources">
        /// The driver engine logger and its other resources.
        /// </param>
        public BridgePlatform(DriverControllerCreationArgs args, DriverImplementationResources resources)
            : base("$root")
        {
            dataDirectory = args.DriverDataDirectoryPath;
            log = new CrestronLog(args.Logger, ControllerId);

            // The logger handed to each shade device.
            shadeLogger = resources.Logger.GetComponentLogger("OTHR - ", "Shades");

            // Exceptions handed to this action by the work queue are logged, not rethrown.
            work = new SerialQueue(new Action<Exception>((error) =>
                {
                    log.Error("Internal error in the TriMesh driver", error);
                }));
            ConfigurationController = new DelegateDataDrivenConfigurationController(
                DataDrivenConfigurationControllerArgs.FromResources(args, resources, ControllerId),
                ApplyConfigurationItems,
                null,
                null);

            bridge = new BridgeClient(log);
            bridge.DebugMode = true;
            bridge.TraceTraffic = true;
            // Bridge events are moved onto the work queue, so they run there with arrivals and
            // saves.
            bridge.ConnectedChanged += (up) => { work.Post(() => OnBridgeConnected(up)); };
            bridge.ConnectFailed += (why) => { work.Post(() => OnBridgeFailed(why)); };

            known = new KnownShades(log);
            known.Changed += (change) =>
            {
                // A list change is saved within 10 seconds, and a level change within 10 minutes.
                RequestSave(change == KnownShadesChange.List ? SaveListAfter : SaveLevelsAfter);
            };

            directory = new ShadeDirectory(bridge, scheduler, work, known, log);
            directory.ShadeAdded += OnShadeAdded;

            groups = new GroupDirectory(bridge, directory, scheduler, work, log);
            groups.GroupAdded += OnGroupAdded;

            log.Loud("TriMesh bridge driver " + BridgeClient.DriverVersion + " started.");
        }

        /// <summary>
        /// The data-driven configuration of the bridge connection.
        /// </summary>
        internal DataDrivenConfigurationController ConfigurationController { get; private set; }

        /// <summary>
        /// The map from each child this driver added to Crestron Home to the attributes that let
        /// Crestron Home list it.
        /// </summary>
        [EntityProperty(
             Id = "platform:managedDevices",
             Type = DriverEntityValueType.Map,
             ItemTypeRef = "platform:ManagedDevice")]
        public IDictionary<string, PlatformManagedDevice> ManagedDevices
        {
            get { return managedDevices; }
        }

        /// <summary>
        /// True while the connection to the bridge is up.
        /// </summary>
        [EntityProperty(Id = "onlineIndicator:isOnline")]
        public bool OnlineIndicatorIsOnline
        {
            get { return online; }  // Tracks the connection; see OnBridgeConnected.
        }

        /// <summary>
        /// The driver is operational: this follows the connection, not whether any shades have
        /// been found.
        /// </summary>
        [EntityProperty(Id = "readyIndicator:isReady")]
        public bool ReadyIndicatorIsReady
        {
            get { return online; }  // Tracks the connection; see OnBridgeConnected.
        }

        /// <summary>
        /// Named error codes. Cleared whenever the bridge connects.
        /// </summary>
        [EntityProperty(Id = "errorIndicator:errorCodes")]
        public ICollection<ErrorIndicatorDeviceErrorCode> ErrorIndicatorErrorCodes
        {
            get { return errorCodes; }
        }

        // Applies values from the setup flow or the settings page; an unexpected exception is
        // reported back as a refusal.
        /// <param name="action">
        /// Whether one step is being shown or several values are being applied.
        /// </param>
        /// <param name="stepId">One of the step ids above, or null when several are being applied.</param>
        /// <param name="values">
        /// The values that were sent with this change, keyed by configuration item id.
        /// </param>
        private ConfigurationItemErrors ApplyConfigurationItems(
            DataDrivenConfigurationController.ApplyConfigurationAction action,
            string stepId,
            IDictionary<string, DriverEntityValue?> values)
        {
            try
            {
                lock (applyGate)
                {
                    // A null set of values is taken as an empty one.
                    return Apply(action, stepId, values ?? new Dictionary<string, DriverEntityValue?>());
                }
            }
            catch (Exception error)
            {
                log.Error("Internal error applying the settings", error);
                // Any exception becomes a form-wide refusal carrying its message, so the page
                // shows it instead of the call failing.
                return new ConfigurationItemErrors(null, "The TriMesh driver could not apply these settings (" + error.Message + "). Please tell SI Support.");
            }
        }

        private ConfigurationItemErrors Apply(
            DataDrivenConfigurationController.ApplyConfigurationAction action,
            string stepId,
            IDictionary<string, DriverEntityValue?> values)
        {
            // Every call is traced, including those that carry no values at all.
            SetupTrace(action + (stepId != null ? " step " + stepId : "")
                + ", settings received: " + (values.Count == 0 ? "none" : string.Join(", ", new List<string>(values.Keys).ToArray())));

            bool restoring = action == DataDrivenConfigurationController.ApplyConfigurationAction.Restore;
            string savedShades = null;

            BridgeSettings before;
            BridgeSettings after;
            bool already;
            string typed;
            int typedPortNow;
            lock (settingsGate)
            {
                before = settings;
                already = configured;
                typed = typedAddress;
                typedPortNow = typedPort;
            }
            // A copy, so before stays untouched for the SameConnectionAs comparison below.
            after = before.Clone();

            foreach (KeyValuePair<string, DriverEntityValue?> item in values)
            {
                // On Restore every value counts as empty. The address becomes "", the port 443,
                // the token is cleared, the certificate check goes back to SiCertificate, and
                // the known shades item is skipped. So savedShades stays null, and the start below
                // does not happen.
                bool empty = restoring || !item.Value.HasValue;

                if (item.Key == AddressItem)
                {
                    typed = empty ? "" : (Text(item.Value) ?? "").Trim();
                }
                else if (item.Key == PortItem)
                {
                    // Number gives null for anything outside 1 to 65535. For example, 70000 or 0
                    // keeps the port typed before.
                    typedPortNow = empty ? BridgeSecurePort : (Number(item.Value) ?? typedPortNow);
                }
                else if (item.Key == TokenItem)
                {
                    if (empty)
                    {
                        // Restore, or a token sent without a value, clears the stored one.
                        after.Token = "";
                        continue;
                    }

                    // Clean gives null for an empty or masked token, so the stored one stays.
                    string token = ApiToken.Clean(Text(item.Value));
                    if (token == null)
                    {
                        // Empty or masked: keep the one already stored.
                        continue;
                    }
                    after.Token = token;
                }
                else if (item.Key == CertificateItem)
                {
                    // Only the text Off, in any case, turns the check off. Anything else,
                    // including an empty value, means SiCertificate.
                    after.CertificateCheck = (!empty && string.Equals(Text(item.Value), CertificateOff, StringComparison.OrdinalIgnoreCase))
                        ? CertificateCheck.Off
                        : CertificateCheck.SiCertificate;
                }
                else if (item.Key == KnownShadesItem)
                {
                    // Stored by this driver, never shown.
                    if (empty)
                    {
                        continue;
                    }
                    savedShades = Text(item.Value);
                    continue;
                }
                else if (item.Key == RetiredShowTroyItem)
                {
                    // A retired setting: accepted and ignored.
                    continue;
                }
                else
                {
                    string text = empty ? null : Text(item.Value);
                    string name = item.Key ?? "";
                    // Any unknown key whose name contains token or password, in any case, is read
                    // as the API token.
                    if (text != null
                        && (name.IndexOf("token", StringComparison.OrdinalIgnoreCase) >= 0
                            || name.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        // A token sent under another name is taken as well.
                        string cleaned = ApiToken.Clean(text);
                        if (cleaned == null)
                        {
                            continue;
                        }
                        after.Token = cleaned;
                        log.Say("Took the API token from the setting named " + name + ".");
                        continue;
                    }
                    // Anything else is logged and left alone.
                    log.Warn("Ignoring a setting this driver does not know: " + name + ".");
                }
            }

            // The port travels as a number; the address carries it behind a colon.
            after.Address = WithPort(typed, typedPortNow);

            // Next on the connection step checks only the address and stores the typed values. It
            // does not set configured or start the bridge, and the token is left to the closing
            // check.
            if (action == DataDrivenConfigurationController.ApplyConfigurationAction.Next
                && stepId == ConnectionStep)
            {
                // A step is checked at once: the installer is told now, not when the whole
                // flow finishes.
                string checkedHost;
                int checkedPort;
                string addressProblem = BridgeClient.CheckAddress(after.Address, out checkedHost, out checkedPort);
                if (addressProblem != null)
                {
                    SetupTrace("refused: " + addressProblem);
                    return new ConfigurationItemErrors(new Dictionary<string, string> { { AddressItem, addressProblem } }, addressProblem);
                }
                lock (settingsGate)
                {
                    settings = after;
                    typedAddress = typed;
                    typedPort = typedPortNow;
                }
                SetupTrace("address accepted: " + after.Address);
                return null;
            }

            bool changed = !before.SameConnectionAs(after);
            // Next on any other step closes the flow and is always checked. A later apply is
            // checked only once the driver is configured and the connection actually differs.
            // Restore is never checked.
            bool needsCheck = action == DataDrivenConfigurationController.ApplyConfigurationAction.Next
                || (already && changed);
            if (!restoring && needsCheck)
            {
                // Closing the flow, or saving a change made in settings: every value is checked
                // the same way, and any bad value fails.
                var problems = new Dictionary<string, string>();

                string address;
                int port;
                string addressProblem = BridgeClient.CheckAddress(after.Address, out address, out port);
                if (addressProblem != null)
                {
                    problems[AddressItem] = addressProblem;
                }

                string tokenProblem = BridgeClient.CheckToken(after.Token);
                if (tokenProblem != null)
                {
                    problems[TokenItem] = tokenProblem;
                }

                if (problems.Count > 0)
                {
                    // When the token is refused, the summary names the settings that arrived.
                    string why = String.Join(" ", new List<string>(problems.Values).ToArray());
                    if (problems.ContainsKey(TokenItem))
                    {
                        // Only the names of the received settings are added, not their values.
                        why += " (Settings received: " + string.Join(", ", new List<string>(values.Keys).ToArray()) + ".)";
                    }
                    SetupTrace("refused: " + why);
                    return new ConfigurationItemErrors(problems, why);
                }

                if (changed)
                {
                    // A changed connection is tried against the bridge first. A definite refusal
                    // goes back to the page; with no answer yet the change is saved anyway and the
                    // driver keeps trying.
                    BridgeCheck.Result answer = BridgeCheck.Run(after);
                    // Returning here leaves the stored settings as they were before this apply,
                    // because settings is assigned only further down.
                    if (!answer.Accepted && answer.Definite)
                    {
                        SetupTrace("refused: " + answer.Words);
                        return Refuse(answer);
                    }
                    if (answer.Accepted)
                    {
                        log.Say("The bridge at " + after.Address + " accepted the API token.");
                    }
                    else
                    {
                        log.Warn("Settings saved, but the bridge has not answered yet: " + answer.Words
                            + " The driver keeps trying.");
                    }
                }
            }

            bool starting = false;
            lock (settingsGate)
            {
                settings = after;
                typedAddress = typed;
                typedPort = typedPortNow;
                if (!restoring)
                {
                    configured = true;
                }
                // Only the first configuring apply starts the connection. Later ones reach the
                // running client through Configure.
                if (!started && !restoring)
                {
                    started = true;      // first Apply only; later ones are applied in place
                    starting = true;
                }
            }

            if (starting)
            {
                // Posted before bridge.Start, so the saved list and the preloads sit on the work
                // queue ahead of any connection or shade event the bridge posts there.
                work.Post(() =>
                {
                    // The saved list is restored on the work queue, ahead of anything the bridge
                    // reports there.
                    known.Restore(savedShades);
                    lock (saveGate)
                    {
                        // Taken as the last written text, so a first save that produces the same
                        // list is skipped.
                        lastSaved = savedShades;
                    }

                    var uids = new List<string>();
                    foreach (KnownShades.Entry entry in known.All)
                    {
                        uids.Add(entry.Uid);
                    }
                    var savedGroups = new List<GroupInfo>();
                    foreach (KnownShades.GroupEntry entry in known.Groups)
                    {
                        // The saved groups are rebuilt from their key and name alone.
                        savedGroups.Add(new GroupInfo(entry.Key, entry.Name, null));
                    }
                    if (uids.Count > 0 || savedGroups.Count > 0)
                    {
                        log.Say("Bringing back " + Counted(uids.Count, "shade") + " and "
                            + Counted(savedGroups.Count, "group") + " from before the restart.");
                    }
                    directory.Preload(uids);
                    groups.Preload(savedGroups);
                });
            }
            // Runs on every apply that gets this far, Restore included, so the client always holds
            // the stored settings.
            bridge.Configure(after);
            if (starting)
            {
                bridge.Start();
            }
            SetupTrace("settings saved" + (starting ? "; connecting to the bridge" : ""));
            return null; // All items are valid.
        }

        private void SetupTrace(string text)
        {
            // Loud, so every setup step is always in the log.
            log.Loud("TriMesh setup: " + text);
        }

        /// <summary>
        /// The refusal that goes back to the setting's own page: against the address or the
        /// token when the answer says which one was wrong, across the form where it does not.
        /// </summary>
        private static ConfigurationItemErrors Refuse(BridgeCheck.Result answer)
        {
            // A refusal for any other setting, or for none, goes across the whole form.
            string key = answer.Setting == BridgeSetting.Token ? TokenItem
                : answer.Setting == BridgeSetting.CertificateCheck ? CertificateItem
                : answer.Setting == BridgeSetting.Address ? AddressItem
                : null;
            return key == null
                ? new ConfigurationItemErrors(null, answer.Words)
                : new ConfigurationItemErrors(new Dictionary<string, string> { { key, answer.Words } }, answer.Words);
        }

        /// <summary>
        /// An address with its port attached, for the bridge client to split again. The standard
        /// port goes without one, so a bridge is written as it is written elsewhere.
        /// </summary>
        internal static string WithPort(string address, int port)
        {
            address = (address ?? "").Trim();
            // For example, bridge.local with 8443 gives bridge.local:8443, with 443 gives
            // bridge.local, and bridge.local:9000 stays bridge.local:9000 whatever the port. An
            // empty address stays empty.
            if (address.Length == 0 || port == BridgeSecurePort || address.IndexOf(':') >= 0)
            {
                return address;
            }
            return address + ":" + port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        private static int? Number(DriverEntityValue? value)
        {
            if (!value.HasValue)
            {
                return null;
            }

            // An Integer comes back as a whole number; settings may also carry it as text.
            try
            {
                long whole = value.Value.GetValue<long>();
                // Ports outside 1 to 65535 read as no value, so the caller keeps its previous
                // port.
                return whole >= 1 && whole <= 65535 ? (int?)whole : null;
            }
            catch (Exception)
            {
                string text = Text(value);
                int read;
                // NumberStyles.None allows no sign or spaces, so the text is trimmed first, and a
                // value such as +80 is refused.
                return text != null && int.TryParse(text.Trim(), System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out read)
                    && read >= 1 && read <= 65535
                    ? (int?)read
                    : null;
            }
        }

        private static string Text(DriverEntityValue? value)
        {
            if (!value.HasValue)
            {
                return null;
            }
            try
            {
                return value.Value.GetValue<string>();
            }
            catch (Exception)
            {
                // A value that is not text reads as null, the same as a missing one.
                return null;
            }
        }

        private void OnBridgeConnected(bool up)
        {
            if (disposed)
            {
                return;
            }

            // Errors are cleared on every up report, even when the driver is already online.
            if (up)
            {
                // A new connection is a new start: the warning about the last failure comes back
                // if the next one fails, and the platform's error indicator is cleared.
                lastWarning = null;
                SetErrors(new ErrorIndicatorDeviceErrorCode[0]);
            }

            // The indicators are notified only when the state actually flips.
            if (online == up)
            {
                return;
            }
            online = up;

            // Batched, so both indicators change together.
            using (PropertyChangeTracker.StartBatchedUpdate(false))
            {
                NotifyPropertyChanged(
                    "onlineIndicator:isOnline",
                    new DriverEntityValue(up));
                NotifyPropertyChanged(
                    "readyIndicator:isReady",
                    new DriverEntityValue(up));
            }
        }

        private void OnBridgeFailed(string why)
        {
            if (disposed)
            {
                return;
            }

            // One warning per change, not one every few seconds the connection stays down.
            if (why != lastWarning)
            {
                lastWarning = why;
                log.Warn(why);
            }

            SetErrors(new[]
            {
                new ErrorIndicatorDeviceErrorCode(
                    "BridgeNotConnected",
                    why,
                    ErrorIndicatorDeviceErrorCodeSeverity.Error),
            });
        }

        private void SetErrors(ICollection<ErrorIndicatorDeviceErrorCode> next)
        {
            if (SameErrors(errorCodes, next))
            {
                return;
            }

            // Stored before publishing. If the notification throws, the next identical set is
            // still treated as already shown.
            errorCodes = next;
            try
            {
                NotifyErrors(next);
            }
            catch (Exception error)
            {
                log.Debug("Could not publish the bridge's error code: " + error.Message);
            }
        }

        private void NotifyErrors(ICollection<ErrorIndicatorDeviceErrorCode> next)
        {
            NotifyPropertyChanged(
                "errorIndicator:errorCodes",
                CreateValueForObjects(next));
        }

        private static bool SameErrors(ICollection<ErrorIndicatorDeviceErrorCode> a, ICollection<ErrorIndicatorDeviceErrorCode> b)
        {
            // The sets are compared in order, code, message and severity, and both must have the
            // same count.
            if (a.Count != b.Count)
            {
                return false;
            }
            using (IEnumerator<ErrorIndicatorDeviceErrorCode> first = a.GetEnumerator())
            using (IEnumerator<ErrorIndicatorDeviceErrorCode> second = b.GetEnumerator())
            {
                while (first.MoveNext() && second.MoveNext())
                {
                    if (first.Current.Code != second.Current.Code
                        || first.Current.Message != second.Current.Message
                        || first.Current.Severity != second.Current.Severity)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        private void OnShadeAdded(ShadeTracker tracker)
        {
            // Handed over to the work queue.
            work.Post(() =>
            {
                arrivingShades.Add(tracker);
                PostArrivals();
            });
        }

        private void OnGroupAdded(GroupTracker group)
        {
            work.Post(() =>
            {
                arrivingGroups.Add(group);
                PostArrivals();
            });
        }

        // Arrivals are gathered and added in one call on the work queue. The flag is cleared when
        // that call runs, so a device arriving after it posts a new one.
        private void PostArrivals()
        {
            if (arrivalPosted)
            {
                return;
            }
            arrivalPosted = true;
            work.Post(AddArrivals);
        }

        // Every device that has arrived is added to Crestron Home as a child controller, the
        // shades in one call and the groups in another.
        private void AddArrivals()
        {
            // The flag is cleared and both lists are swapped out before anything else. Devices
            // that arrive while this call runs land in fresh lists and post a new call. After
            // disposal, the swapped-out arrivals are simply dropped.
            arrivalPosted = false;
            List<ShadeTracker> newShades = arrivingShades;
            List<GroupTracker> newGroups = arrivingGroups;
            arrivingShades = new List<ShadeTracker>();
            arrivingGroups = new List<GroupTracker>();
            if (disposed)
            {
                return;
            }

            var batch = new List<Arrival>();

            foreach (ShadeTracker tracker in newShades)
            {
                string childId = ShadeIds.ForUid(tracker.Uid);
                // An id already held, from an earlier batch, is skipped, so a shade reported twice
                // is added once.
                if (children.ContainsKey(childId))
                {
                    continue;
                }

                ShadeState state = tracker.State;
                string name = NameFor(state);

                ShadeDevice device = new ShadeDevice(
                    childId,
                    tracker,
                    ShadeLook.For(state, 0),
                    name,
                    LoadPage(),
                    shadeLogger);

                batch.Add(new Arrival
                {
                    Id = childId,
                    Name = name,
                    Device = device,
                    Listing = Describe(state, name),
                    Remember = () => { if (state.OnBridge) { known.Note(state.Uid, state.Label, state.Room); } },
                    Afterwards = () =>
                    {
                        device.PushAll();
                        tracker.Changed += (next) => OnShadeChanged(device, next);
                    },
                });
            }

            var groupBatch = new List<Arrival>();

            foreach (GroupTracker tracker in newGroups)
            {
                string childId = ShadeIds.ForGroup(tracker.Key);
                if (children.ContainsKey(childId))
                {
                    continue;
                }

                GroupState state = tracker.Now();
                ShadeDevice device = new ShadeDevice(
                    childId,
                    tracker,
                    ShadeLook.ForGroup(state, 0),
                    state.Name,
                    LoadPage(),
                    shadeLogger);

                groupBatch.Add(new Arrival
                {
                    Id = childId,
                    Name = state.Name,
                    IsGroup = true,
                    Device = device,
                    Listing = DescribeGroup(state),
                    Remember = () => { if (state.OnBridge) { known.NoteGroup(state.Key, state.Name); } },
                    Afterwards = () =>
                    {
                        device.PushAll();
                        tracker.Changed += (next) => OnGroupChanged(device, next);
                    },
                });
            }

            // If Crestron Home refuses a whole batch, Register asks again one device at a time.
            List<Arrival> accepted = new List<Arrival>();
            // Shades and groups go in separate calls, so a refused shade batch does not keep out
            // the groups.
            accepted.AddRange(Register(batch));
            accepted.AddRange(Register(groupBatch));
            if (accepted.Count == 0)
            {
                return;
            }

            // A new map is built and swapped in whole, so readers of the volatile field never see
            // it half updated.
            var listing = new Dictionary<string, PlatformManagedDevice>(managedDevices);
            var names = new List<string>();
            int shadeCount = 0;
            int groupCount = 0;
            foreach (Arrival arrival in accepted)
            {
                // Dispose reads children under this lock from outside the work queue.
                lock (children)
                {
                    children[arrival.Id] = arrival.Device;
                }
                listing[arrival.Id] = arrival.Listing;
                arrival.Remember();
                names.Add(arrival.Name);
                if (arrival.IsGroup)
                {
                    groupCount++;
                }
                else
                {
                    shadeCount++;
                }
            }
            managedDevices = listing;
            NotifyPropertyChanged(
                "platform:managedDevices",
                CreateValueForEntries(listing));

            // Only now are the children in the system, so their state is pushed and followed.
            foreach (Arrival arrival in accepted)
            {
                arrival.Afterwards();
            }

            log.Say("Added " + (shadeCount > 0 && groupCount > 0
                                ? Counted(shadeCount, "shade") + " and " + Counted(groupCount, "group")
                                : groupCount > 0 ? Counted(groupCount, "group") : Counted(shadeCount, "shade"))
                    + ": " + String.Join(", ", names.ToArray()) + ".");
        }

        private List<Arrival> Register(List<Arrival> batch)
        {
            if (batch.Count == 0)
            {
                // The same list comes back when it is empty or when the whole batch is taken.
                return batch;
            }

            try
            {
                UpdateSubControllers(batch.ConvertAll(
                    a => new ConfigurableDriverEntity(a.Id, a.Device, null)), null);
                return batch;
            }
            catch (Exception error)
            {
                log.Error("Crestron Home did not take " + Counted(batch.Count, "new device")
                    + " at once; trying each on its own", error);
            }

            // Asked one at a time instead, so one failing device does not keep out the rest; a
            // device that still fails is named and its problem logged.
            var accepted = new List<Arrival>();
            foreach (Arrival arrival in batch)
            {
                try
                {
                    UpdateSubControllers(
                        new List<ConfigurableDriverEntity>
                        {
                            new ConfigurableDriverEntity(arrival.Id, arrival.Device, null),
                        }, null);
                    accepted.Add(arrival);
                }
                catch (Exception error)
                {
                    log.Error("Crestron Home did not take " + arrival.Name + " (" + arrival.Id + ")", error);
                }
            }
            return accepted;
        }

        private void OnShadeChanged(ShadeDevice device, ShadeState state)
        {
            if (disposed)
            {
                return;
            }
            string name = NameFor(state);
            device.Show(ShadeLook.For(state, device.OpenPercent), name);

            // A shade the bridge no longer reports keeps its page updated but is neither noted nor
            // relisted.
            if (!state.OnBridge)
            {
                return;
            }

            known.Note(state.Uid, state.Label, state.Room);
            List(device.ControllerId, Describe(state, name));
        }

        private void OnGroupChanged(ShadeDevice device, GroupState state)
        {
            if (disposed)
            {
                return;
            }
            device.Show(ShadeLook.ForGroup(state, device.OpenPercent), state.Name);

            if (!state.OnBridge)
            {
                return;
            }
            known.NoteGroup(state.Key, state.Name);
            List(device.ControllerId, DescribeGroup(state));
        }

        // Publishes one change to the managed devices map. The map is rebuilt rather than edited,
        // and only when the entry has changed.
        private void List(string id, PlatformManagedDevice now)
        {
            PlatformManagedDevice held;
            // An unchanged entry publishes nothing. A new one replaces the map whole, as in
            // AddArrivals.
            if (managedDevices.TryGetValue(id, out held) && now.SameAs(held))
            {
                return;
            }

            var listing = new Dictionary<string, PlatformManagedDevice>(managedDevices);
            listing[id] = now;
            managedDevices = listing;
            NotifyPropertyChanged(
                "platform:managedDevices",
                CreateValueForEntries(listing));
        }

        private static string Counted(int n, string thing)
        {
            return n.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + thing + (n == 1 ? "" : "s");
        }

        // The page drawn for every shade, from the uidefinitions folder of the driver package.
        private UiDefinitionProperty LoadPage()
        {
            // A null data directory gives a path relative to the working directory.
            string definition = Path.Combine(Path.Combine(dataDirectory ?? "", "uidefinitions"), "UiDefinition.xml");
            if (File.Exists(definition))
            {
                return new UiDefinitionProperty(definition, shadeLogger);
            }

            // Warned once for the life of this driver. Every shade still gets a null page.
            if (!pageMissingLogged)
            {
                // Said once.
                pageMissingLogged = true;
                log.Warn("The shade page layout is missing from the driver package (" + definition + "). Shades will have no page.");
            }
            return null;
        }

        // The bridge's label wins; a shade the bridge has not labelled keeps the name in the list
        // of known shades, or failing that its uid.
        private string NameFor(ShadeState state)
        {
            // A label equal to the uid counts as no label.
            if (!string.IsNullOrEmpty(state.Label) && state.Label != state.Uid)
            {
                return state.Label;
            }

            KnownShades.Entry entry = known.Find(state.Uid);
            return entry == null ? state.Uid : entry.Label;
        }

        private PlatformManagedDevice Describe(ShadeState state, string name)
        {
            DeviceSnapshot device = bridge.Device(state.Uid);
            string model = ShadeLook.ModelFor(device);

            // Without a snapshot from the bridge, the model last listed for this shade is kept.
            PlatformManagedDevice saved;
            // With no snapshot, the model already listed for this shade is kept rather than
            // replaced by the one ModelFor gives without one.
            if (device == null && managedDevices.TryGetValue(ShadeIds.ForUid(state.Uid), out saved))
            {
                model = saved.Model;
            }

            return new PlatformManagedDevice(DeviceUxCategory.Shade, name, Manufacturer, model, state.Uid);
        }

        private static PlatformManagedDevice DescribeGroup(GroupState state)
        {
            // Groups are listed under a fixed model name.
            return new PlatformManagedDevice(DeviceUxCategory.Shade, state.Name, Manufacturer, "TriMesh shade group", state.Key);
        }

        private void RequestSave(TimeSpan within)
        {
            lock (saveGate)
            {
                if (disposed)
                {
                    return;
                }

                // A pending save due no later than this one covers the change, since a save
                // writes the whole list as it is at the moment it runs.
                DateTime now = scheduler.UtcNow;
                // A pending save that is due no later than the asked one already covers this
                // change, because a save writes the whole list as it stands when it runs. For
                // example, a level change asks for 10 minutes while a save is due in 2, so nothing
                // changes. A list change asks for 10 seconds while a level save is due in 8
                // minutes, so the pending save is cancelled and rescheduled at 10 seconds.
                if (saveTimer != null && saveDue <= now + within)
                {
                    return;
                }
                if (saveTimer != null)
                {
                    saveTimer.Dispose();
                }

                saveDue = now + within;
                saveTimer = scheduler.Schedule(within, () => { work.Post(SaveNow); });
            }
        }

        private void SaveNow()
        {
            string text;
            lock (saveGate)
            {
                // Cleared first, so the next change schedules a new save even when this one
                // returns early below.
                saveTimer = null;
                if (disposed)
                {
                    return;
                }
                text = known.Save();
                // Equal text means nothing changed since the last write, or since the restored
                // list, so the configuration is not touched.
                if (text == lastSaved)
                {
                    return;
                }
                lastSaved = text;
            }

            try
            {
                Store(text);
                log.Debug("Saved the list of " + Counted(known.Count, "shade") + " and " + Counted(known.GroupCount, "group") + ".");
            }
            catch (Exception error)
            {
                log.Warn("Could not save the list of shades: " + error.Message);
            }
        }

        // Written back through this driver's own setting, so it survives a restart: Crestron Home
        // hands its stored values back when the driver comes up again.
        private void Store(string text)
        {
            ConfigurationController.NotifyValuesChanged(new[]
            {
                new KeyValuePair<string, DriverEntityValue?>(KnownShadesItem, new DriverEntityValue(text)),
            });
        }

        public override void Dispose()
        {
            string final = null;
            List<ShadeDevice> previous;

            lock (saveGate)
            {
                if (disposed)
                {
                    return;
                }
                // Set first, so queued handlers and saves that run after this return early.
                disposed = true;

                // Whatever is still pending is written now rather than lost.
                if (saveTimer != null)
                {
                    saveTimer.Dispose();
                    saveTimer = null;
                    string text = known.Save();
                    if (text != lastSaved)
                    {
                        final = text;
                        lastSaved = text;
                    }
                }
            }

            log.Say("TriMesh bridge driver stopping.");

            // Stored outside saveGate, like SaveNow, so the configuration call is not made under
            // the lock.
            if (final != null)
            {
                try
                {
                    Store(final);
                }
                catch (Exception error)
                {
                    log.Error("Could not save the shade list while stopping", error);
                }
            }

            bridge.Dispose();
            groups.Dispose();
            directory.Dispose();
            lock (children)
            {
                previous = new List<ShadeDevice>(children.Values);
            }

            foreach (ShadeDevice device in previous)
            {
                try
                {
                    device.Dispose();
                }
                catch (Exception error)
                {
                    log.Error("Could not close a shade", error);
                }
            }

            base.Dispose();
        }
    }
}
