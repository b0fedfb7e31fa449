using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TriMesh.Core {

    /// <summary>
    /// A device as the bridge reported it.
    ///
    /// A snapshot is built from a copy of the state the bridge already reported, and
    /// nothing here ever answers the bridge. Everything it derives - what a device can
    /// do, whether it is a shade, its position - is computed from what the bridge sends.
    /// </summary>
    public sealed class DeviceSnapshot {

        /// <summary>
        /// Only From builds a snapshot, so every property is either set there or left at its
        /// default.
        /// </summary>
        private DeviceSnapshot() {
        }

        /// <summary>The bridge's id for the device.</summary>
        public string Uid { get; private set; }

        public string Protocol { get; private set; }
        public string NativeId { get; private set; }
        /// <summary>The device's name as the bridge shows it.</summary>
        public string Label { get; private set; }

        /// <summary>The room it is in as the bridge reported it, shown only to tell two same-named shades apart.</summary>
        public string Room { get; private set; }
        /// <summary>"motor", "switch", "coordinator" or "gateway".</summary>
        public string Type { get; private set; }
        public string Model { get; private set; }
        /// <summary>The bridge's name for the device's radio, or the protocol.</summary>
        public string ProtocolLabel { get; private set; }

        /// <summary>True only for a motor that counts as one for this program.</summary>
        public bool IsShade { get; private set; }
        /// <summary>True for the SDN box this program never treats as a shade.</summary>
        public bool IsDordavanBox { get; private set; }
        public bool CanMove { get; private set; }
        public bool CanSetPosition { get; private set; }
        public Availability Availability { get; private set; }

        /// <summary>Where the device is as 0..100, 100 fully open, or null while the
        /// bridge has not reported a usable position. See <see cref="PositionScale"/>.</summary>
        public double? Position { get; private set; }
        /// <summary>Where it is heading, or null when it is not moving.</summary>
        public double? MovingTo { get; private set; }

        /// <summary>The position as the bridge reported it, before any scale is
        /// applied.</summary>
        public double? ReportedPosition { get; private set; }

        /// <summary>Which way this device counts position, after <see cref="From"/>
        /// resolved it. Reported alongside <see cref="ReportedPosition"/> so the log
        /// says how an apparent position was obtained.</summary>
        public PositionScale ReportedScale { get; private set; }
        /// <summary>Battery percentage as the bridge reported it, or null.</summary>
        public double? Battery { get; private set; }

        /// <summary>The last outcome the bridge recorded for a command, or null.</summary>
        public string CommandStatus { get; private set; }

        /// <summary>Groups the bridge reports this device belongs to, in the order reported.</summary>
        public IList<string> Groups { get; private set; }

        /// <summary>The device object as the bridge sent it, copied, so the log can show
        /// every property the bridge has for the device without inventing any.</summary>
        public IDictionary<string, object> Raw { get; private set; }

        /// <summary>
        /// With no scale given, the device's own evidence decides first, then its radio's default.
        /// </summary>
        public static DeviceSnapshot From(IDictionary<string, object> dev) {
            return From(dev, null);
        }

        /// <summary>
        /// Builds a snapshot of a device as the bridge reported it.
        ///
        /// <paramref name="scale"/> is the <see cref="PositionScale"/> to apply. When it
        /// is unknown the scale follows the device's own evidence, and failing that its
        /// radio.
        /// </summary>
        public static DeviceSnapshot From(IDictionary<string, object> dev,
                                          PositionScale? scale) {
            if (dev == null) {
                throw new ArgumentNullException("dev");
            }
            DeviceSnapshot s = new DeviceSnapshot();
            // A dev that is some other IDictionary is wrapped in a new Dictionary before DeepCopy
            // sees it.
            s.Raw = (IDictionary<string, object>)Json.DeepCopy(dev as Dictionary<string, object>
                                   ?? new Dictionary<string, object>(dev));

            // Missing strings become "", never null, so LabelOf, ProtocolLabelOf and DescribeRaw
            // can test Length with no null check. Uid, NativeId and Protocol must be set before
            // the label, room and radio label below, which read them from s.
            s.Uid = Json.AsString(Json.Select(dev, "uid")) ?? "";
            s.Protocol = Json.AsString(Json.Select(dev, "protocol")) ?? "";
            s.NativeId = Json.AsString(Json.Select(dev, "nativeId")) ?? "";
            s.Type = Json.AsString(Json.Select(dev, "display", "type")) ?? "";
            s.Model = Json.AsString(Json.Select(dev, "display", "model")) ?? "";
            s.Label = LabelOf(dev, s);
            s.Room = RoomOf(dev);
            s.ProtocolLabel = ProtocolLabelOf(dev, s);

            s.CanMove = Json.AsBool(Json.Select(dev, "capabilities", "motor", "move")) ?? false;
            s.CanSetPosition = Json.AsBool(Json.Select(dev, "capabilities", "motor", "position")) ?? false;
            // IsDordavanBox has to be set before IsShade, which reads it.
            s.IsDordavanBox = NotAShade.Contains(s.Uid);
            // A motor this program drives; the box is skipped explicitly whatever it reports.
            s.IsShade = !s.IsDordavanBox && s.Type == "motor" && s.CanMove;
            s.Availability = AvailabilityOf(dev);
            // ReportedScale must be settled before Position and MovingTo, which both convert
            // through it. A scale passed in wins even over the device's own evidence.
            s.ReportedScale = scale ?? ScaleEvidence(dev) ?? DefaultScale(s.Protocol);
            // The raw value is kept alongside the percentage.
            s.ReportedPosition = Json.AsNumber(Json.Select(dev, "properties", "motor.position"));
            // Example: a bridge report of 30 on a PercentClosed motor gives Position 70. A report
            // of 120 or NaN gives Position null.
            s.Position = ToPercentOpen(Known(s.ReportedPosition), s.ReportedScale);
            s.MovingTo = ToPercentOpen(Known(Json.AsNumber(Json.Select(dev, "properties", "motor.movingTo"))),
                                       s.ReportedScale);
            s.Battery = Json.AsNumber(Json.Select(dev, "properties", "diags.battery"));
            s.CommandStatus = Json.AsString(Json.Select(dev, "properties", "diags.commandStatus"));
            s.Groups = GroupsOf(dev).AsReadOnly();
            return s;
        }

        /// <summary>The direction <paramref name="protocol"/> counts position in when there
        /// is no evidence about a device.</summary>
        public static PositionScale DefaultScale(string protocol) {
            // Used only when ScaleEvidence finds nothing. Any unrecognised or empty protocol
            // counts as PercentOpen.
            switch (protocol) {
            case "synergy":
            case "sdn":
                return PositionScale.PercentClosed;
            default:
                return PositionScale.PercentOpen;
            }
        }

        /// <summary>The bridge's position, or null where it is missing, not a number or
        /// outside 0..100.</summary>
        private static double? Known(double? reported) {
            // NaN fails every comparison, so without the IsNaN test it would pass the range check.
            // Infinities fall outside 0..100, and the ends 0 and 100 are kept.
            if (reported == null || double.IsNaN(reported.Value)
                || reported.Value < 0 || reported.Value > 100) {
                return null;
            }
            return reported;
        }

        /// <summary>Works out which way a device counts position by comparing its reported
        /// position with the radio's own reading of the same measurement, once the device
        /// has come to rest.
        ///
        /// Returns null when there is no evidence, so the caller applies nothing.</summary>
        public static PositionScale? ScaleEvidence(IDictionary<string, object> dev) {
            string protocol = Json.AsString(Json.Select(dev, "protocol"));
            double? carried;
            if (protocol == "synergy") {
                object pos = Json.Select(dev, "properties",
                                         "_raw", "position");
                carried = Json.AsNumber(Json.Select(pos, "value"));
                // A missing status is not taken as moving. Only a reported status other than
                // "stopped" ends the check.
                string pstatus = Json.AsString(Json.Select(pos, "status"));
                // A coordinator that reports any status other than "stopped" is still
                // travelling, so its reading is not evidence.
                if (pstatus != null && pstatus != "stopped") {
                    return null;
                }
            } else if (protocol == "sdn") {
                // A motor still heading somewhere is not at rest.
                carried = Json.AsNumber(Json.Select(dev, "properties", "_raw",
                                                    "MOTOR_POSITION",
                                                    "Position_percentage"));
                double? movingTo = Json.AsNumber(Json.Select(dev, "properties",
                                                              "motor.movingTo"));
                // Any movingTo value counts, even one outside 0..100.
                if (movingTo != null) {
                    return null;
                }
            } else {
                return null;
            }

            double? reported = Json.AsNumber(Json.Select(dev, "properties",
                                                         "motor.position"));
            // Both readings must lie within 0..100. A missing or out-of-range one gives no
            // evidence.
            if (Known(carried) == null || Known(reported) == null) {
                return null;
            }
            // "equal" and "complementary" spelt out as tolerances; a pair that reads as
            // both is no evidence.
            bool reportedMatches = Math.Abs(carried.Value - reported.Value) < 0.5;
            bool reportedIsComplement = Math.Abs(carried.Value + reported.Value - 100.0) < 0.5;
            // Example: radio 30 with bridge 30 gives PercentClosed, and radio 30 with bridge 70
            // gives PercentOpen. Radio 50 with bridge 50 falls inside both tolerances and gives
            // null. With a 0.5 tolerance, 30.4 against 30 still counts as equal.
            if (reportedMatches && !reportedIsComplement) {
                return PositionScale.PercentClosed;
            }
            if (reportedIsComplement && !reportedMatches) {
                return PositionScale.PercentOpen;
            }
            return null;
        }

        /// <summary>Converts a device percentage to this program's percent-open
        /// convention. Null in is null out, without being taken for fully closed.</summary>
        public static double? ToPercentOpen(double? reported, PositionScale scale) {
            if (reported == null) {
                return null;
            }
            // Example: 25 on a PercentClosed scale becomes 75% open. A PercentOpen value passes
            // through unchanged.
            return scale == PositionScale.PercentClosed ? 100d - reported.Value : reported.Value;
        }

        /// <summary>ToPercentOpen's inverse, for the value a write carries.</summary>
        public static double FromPercentOpen(double percentOpen, PositionScale scale) {
            // Neither direction clamps, so a value outside 0..100 also comes out outside it.
            // Applying this to ToPercentOpen's result gives back the original value.
            return scale == PositionScale.PercentClosed ? 100d - percentOpen : percentOpen;
        }

        private static string LabelOf(IDictionary<string, object> dev, DeviceSnapshot s) {
            string label = Json.AsString(Json.Select(dev, "display", "label"));
            // Fallback order is label, then NativeId, then Uid, then "unknown", so Label is never
            // empty.
            if (!String.IsNullOrEmpty(label)) {
                return label;
            }
            if (!String.IsNullOrEmpty(s.NativeId)) {
                return s.NativeId;
            }
            return s.Uid.Length > 0 ? s.Uid : "unknown";
        }

        private static string RoomOf(IDictionary<string, object> dev) {
            string room = Json.AsString(Json.Select(dev, "display", "location"));
            // An empty display location also falls through to info.location. The result is ""
            // rather than null when neither is set.
            if (String.IsNullOrEmpty(room)) {
                room = Json.AsString(Json.Select(dev, "properties", "info.location"));
            }
            return room ?? "";
        }

        private static string ProtocolLabelOf(IDictionary<string, object> dev, DeviceSnapshot s) {
            string label = Json.AsString(Json.Select(dev, "display", "protocolLabel"));
            if (!String.IsNullOrEmpty(label)) {
                return label;
            }
            // "?" stands in when neither a label nor a protocol is reported, so the radio part of
            // the log is never blank.
            return s.Protocol.Length > 0 ? s.Protocol : "?";
        }

        private static Availability AvailabilityOf(IDictionary<string, object> dev) {
            object av = Json.Select(dev, "availability");
            // An availability that is missing, or is not an object, reads as Unknown.
            if (Json.AsObject(av) == null) {
                return Availability.Unknown;
            }
            // Closest first: the radio is what fails (the usual case) before "no one
            // is answering anywhere", so a powered-off device behind a working gateway
            // reads as its radio, not as the whole module being gone.
            if (Json.AsBool(Json.Select(av, "protocolOnline")) == false) {
                return Availability.Offline;
            }
            // protocolOnline being true or missing decides nothing. deviceOnline is asked next,
            // then tcpConnected.
            bool? deviceOnline = Json.AsBool(Json.Select(av, "deviceOnline"));
            if (deviceOnline == true) {
                return Availability.Online;
            }
            if (deviceOnline == false) {
                return Availability.Offline;
            }
            bool? tcpConnected = Json.AsBool(Json.Select(av, "tcpConnected"));
            if (tcpConnected == true) {
                return Availability.Online;
            }
            if (tcpConnected == false) {
                return Availability.Offline;
            }
            return Availability.Unknown;
        }

        private static List<string> GroupsOf(IDictionary<string, object> dev) {
            // display.groups is used whenever it yields an array. properties.groups is read only
            // when it does not.
            List<object> arr = Json.AsArray(Json.Select(dev, "display", "groups"))
                               ?? Json.AsArray(Json.Select(dev, "properties", "groups"));
            List<string> groups = new List<string>();
            if (arr == null) {
                return groups;
            }
            foreach (object g in arr) {
                string s = Json.AsString(g);
                // Empty and repeated ids are dropped. The first occurrence keeps its place, so
                // Groups follows the bridge's order.
                if (!String.IsNullOrEmpty(s) && !groups.Contains(s)) {
                    groups.Add(s);
                }
            }
            return groups;
        }

        // The one device that is never driven as a shade, whatever it reports.
        private static readonly HashSet<string> NotAShade =
            new HashSet<string>(StringComparer.Ordinal) { "sdn-000001" };

        /// <summary>
        /// A one-line account of what this device can do, for the log and the label.
        /// </summary>
        public string CanDo() {
            List<string> can = new List<string>();
            if (CanMove) {
                can.Add("move");
            }
            if (CanSetPosition) {
                can.Add("position");
            }
            // Any value under capabilities.switch, whatever it says, counts as on/off.
            if (Json.Select(Raw, "capabilities", "switch") != null) {
                can.Add("on/off");
            }
            // Only a brightness of exactly true counts as dimming. A light without it is reported
            // as on/off only.
            if (Json.AsBool(Json.Select(Raw, "capabilities", "light", "brightness")) == true) {
                can.Add("dim");
            } else if (Json.Select(Raw, "capabilities", "light") != null) {
                can.Add("light on/off");
            }
            return can.Count == 0 ? "nothing this driver drives yet" : String.Join(", ", can.ToArray());
        }

        /// <summary>The position for the log: "70% open" rather than the raw property dump.</summary>
        public string DescribePosition() {
            return Position == null
                ? "position not reported"
                : Position.Value.ToString("0.###", CultureInfo.InvariantCulture) + "% open";
        }

        /// <summary>The battery for the log: "91%", or "Not reported" when the device has
        /// not said.</summary>
        public string DescribeBattery() {
            return Battery == null
                ? "Not reported"
                : Battery.Value.ToString("0", CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// Every property the bridge reported for this device, under the native name the
        /// bridge uses, in name order.
        /// </summary>
        public string DescribeRaw() {
            StringBuilder sb = new StringBuilder();
            sb.Append(Label).Append(" (").Append(Uid).Append(")\n");
            sb.Append("  type ").Append(Type.Length > 0 ? Type : "?")
              .Append(", radio ").Append(ProtocolLabel)
              .Append(Model.Length > 0 ? ", model " + Model : "")
              .Append(", ").Append(Availability.ToString().ToLowerInvariant()).Append('\n');
            sb.Append("  can do: ").Append(CanDo()).Append('\n');
            // A PercentOpen device shows its reported figure as it is, so only PercentClosed needs
            // the explanation.
            if (ReportedScale == PositionScale.PercentClosed) {
                // The shown position is not the bridge's figure, so say what was reported
                // and how it became the percentage shown.
                sb.Append("  position: this motor counts 0 as open, so the bridge's ")
                  .Append(ReportedPosition == null ? "(none)" : ReportedPosition.Value.ToString("0.###", CultureInfo.InvariantCulture))
                  .Append(" is shown as ").Append(DescribePosition()).Append('\n');
            }
            IDictionary<string, object> props = Json.AsObject(Json.Select(Raw, "properties"));
            if (props == null || props.Count == 0) {
                sb.Append("  no properties reported\n");
                return sb.ToString();
            }
            List<string> names = new List<string>(props.Keys);
            // Ordinal sorting keeps the order the same whatever the current culture.
            names.Sort(StringComparer.Ordinal);
            foreach (string name in names) {
                if (name == "_raw") {
                    continue; // the radio's own vocabulary, shown in its own block below
                }
                sb.Append("  ").Append(name).Append(" = ").Append(Json.Write(props[name])).Append('\n');
            }
            // _raw is skipped in the main list, so each radio property appears only once.
            IDictionary<string, object> raw = Json.AsObject(Json.Select(props, "_raw"));
            if (raw != null && raw.Count > 0) {
                List<string> rawNames = new List<string>(raw.Keys);
                rawNames.Sort(StringComparer.Ordinal);
                sb.Append("  from the radio:\n");
                foreach (string name in rawNames) {
                    sb.Append("    ").Append(name).Append(" = ").Append(Json.Write(raw[name])).Append('\n');
                }
            }
            return sb.ToString();
        }
    }
}
