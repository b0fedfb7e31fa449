namespace TriMesh.Core {
    /// <summary>
    /// The displayed state of one group, and the status line shown for it.
    /// </summary>
    public sealed class GroupState {

        /// <summary>Stable group id, the key of one button.</summary>
        public string Key { get; internal set; }

        /// <summary>The group's name, which is what the operator sees.</summary>
        public string Name { get; internal set; }

        /// <summary>0..100, 100 fully open, or null when no shade in the group has
        /// reported a position yet.</summary>
        public int? Level { get; internal set; }

        /// <summary>True when the shades disagree. A mixed group has no truthful level.</summary>
        public bool Mixed { get; internal set; }

        public bool IsMoving { get; internal set; }
        /// <summary>Where the group is heading, or null when not moving.</summary>
        public int? Target { get; internal set; }
        /// <summary>True while a stop is under way.</summary>
        public bool Stopping { get; internal set; }

        public bool IsOnline { get; internal set; }
        /// <summary>True when the group is on the bridge.</summary>
        public bool OnBridge { get; internal set; }
        public bool CanSetPosition { get; internal set; }
        /// <summary>True when a member's battery is low.</summary>
        public bool LowBattery { get; internal set; }

        public int Shades { get; internal set; }
        public int ShadesOnline { get; internal set; }
        public string Status { get; internal set; }
        /// <summary>Why the group could not be driven, or null.</summary>
        public string Problem { get; internal set; }

        /// <summary>Why the group is blocked, or null.</summary>
        public string Blocked { get; internal set; }

        /// <summary>Compares the whole displayed state, so a refresh that changed nothing
        /// the operator sees can be told apart from a real change.</summary>
        internal bool SameAs(GroupState other) {
            // Every displayed property is compared here. One added to the class but not to this
            // list would let a change go unnoticed. A null other counts as different.
            return other != null
                && Key == other.Key
                && Name == other.Name
                && Level == other.Level
                && Mixed == other.Mixed
                && IsMoving == other.IsMoving
                && Target == other.Target
                && Stopping == other.Stopping
                && IsOnline == other.IsOnline
                && OnBridge == other.OnBridge
                && CanSetPosition == other.CanSetPosition
                && LowBattery == other.LowBattery
                && Shades == other.Shades
                && ShadesOnline == other.ShadesOnline
                && Status == other.Status
                && Problem == other.Problem
                && Blocked == other.Blocked;
        }
    }
}
