using System.Globalization;

namespace TriMesh.Core {
    /// <summary>
    /// What a shade is doing, translated into words a touch panel can show: a
    /// percentage, an open / closed / partly state, a battery line, plain-English
    /// status and the tile icon.
    /// </summary>
    public sealed class ShadeLook {
        /// <summary>A battery is low enough to warn about at this percentage.</summary>
        public const int LowBattery = 20;
        /// <summary>Tile icons.</summary>
        public const string IconOpen = "icShadesOpen";
        public const string IconClosed = "icShadesClosed";
        public const string IconPartlyOpen = "icShadesSemiOpen";
        /// <summary>Shown next to a shade's name when it reports a low battery.</summary>
        public const string IconLowBattery = "icBatteryLow";
        /// <summary>Suffix for the disabled-look icon; <see cref="IconOpen"/>+<see cref="Disabled"/>
        /// is the whole disabled icon name.</summary>
        public const string Disabled = "Disabled";

        /// <summary>
        /// Instances are built only through For and ForGroup.
        /// </summary>
        private ShadeLook() { }

        /// <summary>Human readable name, e.g. "Living room west".</summary>
        public string Name { get; private set; }
        /// <summary>0 fully closed, 100 fully open.</summary>
        public int OpenPercent { get; private set; }
        public bool IsMoving { get; private set; }
        public bool CanSetPosition { get; private set; }
        public bool IsOnline { get; private set; }
        /// <summary>Short status for the tile, e.g. "Open", "Closed", "40% open" or "Offline".</summary>
        public string TileStatus { get; private set; }
        /// <summary>Tile icon name.</summary>
        public string TileIcon { get; private set; }
        /// <summary>Whether the shade has a battery to report.</summary>
        public bool HasBattery { get; private set; }
        /// <summary>Battery state of charge, with the % sign, "" when there is no battery.</summary>
        public string BatteryText { get; private set; }
        /// <summary>Battery icon, or "" when the charge is fine / unknown.</summary>
        public string BatteryIcon { get; private set; }
        /// <summary>Longer status line for the Properties page.</summary>
        public string Detail { get; private set; }

        /// <summary>
        /// While a move has a known target, the tile shows where the shade is heading, not where it
        /// is. For example, a move from 20 to 80 shows 80 throughout.
        /// </summary>
        public static ShadeLook For(ShadeState state, int previousPercent) {
            int? shown = state.IsMoving && state.Target != null ? state.Target : state.Level;
            // With no level known, the caller's previous percent is shown instead, held in 0..100.
            // For example, -5 shows as 0.
            int level = shown ?? Clamp(previousPercent);
            var look = new ShadeLook {
                Name = state.Label ?? state.Uid,
                OpenPercent = level,
                IsMoving = state.IsMoving,
                CanSetPosition = state.CanSetPosition,
                IsOnline = state.IsOnline,
                TileStatus = TileWords(state),
                Detail = state.Status ?? "",
                HasBattery = state.Battery != null,
                BatteryText = state.Battery == null ? "" : state.Battery.Value.ToString(CultureInfo.InvariantCulture) + "%",
                BatteryIcon = state.Battery != null && state.Battery.Value <= LowBattery ? IconLowBattery : ""
            };
            // The icon comes from the shown value, not from OpenPercent, so an unknown position
            // gets the partly-open icon even when a previous percent is displayed.
            string icon = IconFor(shown);
            // Offline appends the suffix, e.g. "icShadesClosed" becomes "icShadesClosedDisabled".
            look.TileIcon = state.IsOnline ? icon : icon + Disabled;
            return look;
        }

        /// <summary>The shade icon for a level (null = position unknown).</summary>
        private static string IconFor(int? shown) {
            if (shown == null) { return IconPartlyOpen; }
            if (shown.Value >= 100) { return IconOpen; }
            if (shown.Value <= 0) { return IconClosed; }
            return IconPartlyOpen;
        }

        /// <summary>A room or scene (all its shades), for the Rooms page.</summary>
        public static ShadeLook ForGroup(GroupState group, int previousPercent) {
            // This uses the same target-over-level rule as For.
            int? shown = group.IsMoving && group.Target != null ? group.Target : group.Level;
            int level = shown ?? Clamp(previousPercent);
            var look = new ShadeLook {
                Name = group.Name ?? group.Key,
                OpenPercent = level,
                IsMoving = group.IsMoving,
                CanSetPosition = group.CanSetPosition,
                IsOnline = group.IsOnline,
                TileStatus = GroupWords(group),
                Detail = group.Status ?? "",
                HasBattery = false,
                BatteryText = "",
                BatteryIcon = group.LowBattery ? IconLowBattery : ""
            };
            string icon = IconFor(shown);
            look.TileIcon = group.IsOnline ? icon : icon + Disabled;
            return look;
        }

        /// <summary>What the Properties page shows as the make and model: the bridge's
        /// model when it gives one, otherwise a name taken from the shade's protocol.</summary>
        public static string ModelFor(DeviceSnapshot snap) {
            if (snap == null) { return "TriMesh shade"; }
            if (!string.IsNullOrEmpty(snap.Model)) { return snap.Model; }
            switch (snap.Protocol) {
                case "sdn": return "TriMesh SDN shade";
                case "zigbee": return "TriMesh Zigbee shade";
                case "synergy": return "TriMesh Somfy PoE shade";
                case "siip": return "TriMesh SI IP shade";
                default:
                    string label = snap.ProtocolLabel;
                    // A missing label, "?" or a label equal to the raw protocol code all fall back
                    // to the generic name.
                    return string.IsNullOrEmpty(label) || label == "?" || label == snap.Protocol
                        ? "TriMesh shade" : "TriMesh " + label + " shade";
            }
        }

        /// <summary>
        /// Order sets priority: offline outranks a failed command, and both outrank movement.
        /// </summary>
        private static string TileWords(ShadeState state) {
            if (!state.IsOnline) { return "Offline"; }
            if (state.Problem != null) { return "Command failed"; }
            if (state.IsMoving) {
                // A move with no target is one that was told to stop.
                return state.Target != null ? HeadingWords(state.Target.Value) : "Stopping";
            }
            return state.Level == null ? "Position unknown" : LevelWords(state.Level.Value);
        }

        private static string GroupWords(GroupState group) {
            // Blocked is checked first, so a blocked group reads "Unavailable" even when offline.
            if (group.Blocked != null) { return "Unavailable"; }
            if (!group.IsOnline) { return "Offline"; }
            if (group.Problem != null) { return "Command failed"; }
            if (group.IsMoving) {
                return group.Target != null ? HeadingWords(group.Target.Value) : (group.Stopping ? "Stopping" : "Moving");
            }
            if (group.Level != null) { return LevelWords(group.Level.Value); }
            // "Mixed" applies only when the group has no common level.
            return group.Mixed ? "Mixed" : "Position unknown";
        }

        private static string HeadingWords(int target) {
            // Targets at or past either end read as a plain direction rather than a percentage.
            if (target >= 100) { return "Opening"; }
            if (target <= 0) { return "Closing"; }
            return "Moving to " + target.ToString(CultureInfo.InvariantCulture) + "%";
        }

        private static string LevelWords(int level) {
            if (level >= 100) { return "Open"; }
            if (level <= 0) { return "Closed"; }
            return level.ToString(CultureInfo.InvariantCulture) + "% open";
        }

        private static int Clamp(int value) {
            if (value < 0) { return 0; }
            if (value > 100) { return 100; }
            return value;
        }
    }
}
