/*
 * Presents one shade as a Crestron entity. The entity commands forward to an IShadeControl, and
 * the properties read from the current ShadeLook and display name. PushAll publishes the name, the
 * UI definition and the whole look. Show swaps in a new look and name, then Notify compares the
 * old look with the new one field by field, so only changed properties are announced inside one
 * batched update. The look and name sit in volatile fields and are replaced whole. The constructor
 * registers the extension do-command and set-property executors with GetCommand.
 */
using System;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using TriMesh.Core;

namespace TriMesh.CrestronHome
{
    /// <summary>
    /// One shade, rendered as a Crestron shade tile with battery. Per-command attributes
    /// (open/close/stop/toggle/setOpenPercent) drive the shade, and public entity properties
    /// (shadeName/openPercent/...) carry what the tile displays.
    /// </summary>
    public sealed class ShadeDevice : ReflectedAttributeDriverEntity
    {
        /// <summary>
        /// Receives every tile command; the constructor rejects null because each command method
        /// calls it without a check.
        /// </summary>
        private readonly IShadeControl shade;
        private readonly UiDefinitionProperty ui;

        /// <summary>
        /// Show replaces it whole, and it is volatile so a getter on another thread reads the
        /// newest reference. The constructor rejects null because every getter and Notify
        /// dereference it.
        /// </summary>
        private volatile ShadeLook look;
        private volatile string name;

        internal ShadeDevice(string controllerId, IShadeControl shade, ShadeLook first, string displayName,
            UiDefinitionProperty ui, IComponentLogger logger)
            : base(controllerId)
        {
            if (shade == null) throw new ArgumentNullException("shade");
            if (first == null) throw new ArgumentNullException("first");
            this.shade = shade;
            this.ui = ui;
            look = first;
            // A null or empty display name falls back to the look's own name, so the tile doesn't
            // start out with an empty name.
            name = string.IsNullOrEmpty(displayName) ? first.Name : displayName;

            // Without a UI definition the extension:uiDefinition property is never added, and
            // PushAll skips it as well.
            if (ui != null) AddProperty(ui, "extension:uiDefinition", ui);
            // Both extension executors get the same GetCommand lookup and logger.
            AddCommand(this, "extension:doCommand", new ExtensionDoCommandExecutor(GetCommand, logger));
            AddCommand(this, "extension:setPropertyValue", new ExtensionSetPropertyValueExecutor(GetCommand, logger));
        }

        /// <summary>
        /// The 0–100 range matches the clamp in SetOpenPercent.
        /// </summary>
        [EntityProperty(Id = "openPercent", RangeMinimum = 0, RangeMaximum = 100, RangeStepSize = 1)]
        [EntityPropertyMetadata(Programmable = true, ExtensionUiProperty = true)]
        public int OpenPercent { get { return look.OpenPercent; } }

        [EntityProperty(Id = "isMoving")]
        [EntityPropertyMetadata(Programmable = true, ExtensionUiProperty = true)]
        public bool IsMoving { get { return look.IsMoving; } }

        [EntityProperty(Id = "canSetPosition")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool CanSetPosition { get { return look.CanSetPosition; } }

        [EntityProperty(Id = "shadeName")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ShadeName { get { return name; } }

        [EntityProperty(Id = "tileStatus")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string TileStatus { get { return look.TileStatus; } }

        [EntityProperty(Id = "tileIcon")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string TileIcon { get { return look.TileIcon; } }

        [EntityProperty(Id = "batteryIcon")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string BatteryIcon { get { return look.BatteryIcon; } }

        [EntityProperty(Id = "hasBattery")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool HasBattery { get { return look.HasBattery; } }

        [EntityProperty(Id = "batteryText")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string BatteryText { get { return look.BatteryText; } }

        [EntityProperty(Id = "detail")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Detail { get { return look.Detail; } }

        // Both the online and the ready indicator follow the shade's online state.
        [EntityProperty(Id = "onlineIndicator:isOnline")]
        public bool OnlineIndicatorIsOnline { get { return look.IsOnline; } }

        [EntityProperty(Id = "readyIndicator:isReady")]
        public bool ReadyIndicatorIsReady { get { return look.IsOnline; } }

        /// <summary>Opens the shade.</summary>
        [EntityCommand(Id = "open", NameLocalizationKey = "OpenCommand")]
        [EntityCommandMetadata(Programmable = true)]
        public void Open() { shade.OpenShade(); }

        /// <summary>Closes the shade.</summary>
        [EntityCommand(Id = "close", NameLocalizationKey = "CloseCommand")]
        [EntityCommandMetadata(Programmable = true)]
        public void Close() { shade.CloseShade(); }

        /// <summary>Stops the shade.</summary>
        [EntityCommand(Id = "stop", NameLocalizationKey = "StopCommand")]
        [EntityCommandMetadata(Programmable = true)]
        public void Stop() { shade.StopShade(); }

        /// <summary>Toggles the shade.</summary>
        [EntityCommand(Id = "toggle", NameLocalizationKey = "ToggleCommand")]
        [EntityCommandMetadata(Programmable = true)]
        public void Toggle() { shade.Toggle(); }

        /// <summary>Moves the shade to the given open percentage, clamped to 0–100.</summary>
        [EntityCommand(Id = "setOpenPercent", NameLocalizationKey = "SetOpenPercentCommand")]
        [EntityCommandMetadata(Programmable = true)]
        public void SetOpenPercent([EntityParameter(RangeMinimum = 0, RangeMaximum = 100)] int value)
        {
            // Clamps before forwarding: -5 becomes 0, 130 becomes 100 and 40 passes through as 40.
            shade.GoTo(value < 0 ? 0 : (value > 100 ? 100 : value));
        }

        /// <summary>
        /// Publishes the UI definition (when it has a value), the name and the whole look in one batch.
        /// </summary>
        internal void PushAll()
        {
            // Reads the volatile look once, so every notified value comes from the same look even
            // if Show replaces it in the meantime.
            ShadeLook l = look;
            // Grouped in one batched update so the changes are reported together.
            using (PropertyChangeTracker.StartBatchedUpdate(false))
            {
                if (ui != null)
                {
                    // The value is nullable, and nothing is announced for uiDefinition when it has
                    // none.
                    DriverEntityValue? current = ui.GetValue(null, null);
                    if (current.HasValue)
                        NotifyPropertyChanged("extension:uiDefinition", current.Value);
                }
                NotifyPropertyChanged("shadeName", new DriverEntityValue(name));
                // A null previous look makes Notify announce every property.
                Notify(null, l);
            }
        }

        /// <summary>
        /// Applies a new look and name, reporting only what actually changed.
        /// </summary>
        internal void Show(ShadeLook next, string displayName)
        {
            // The old look must be captured before the swap because Notify compares it with the
            // new one; reading look after the assignment would find no changes.
            ShadeLook was = look;
            look = next;
            // Compared before the assignment; string != compares by value, so the same name in a
            // new string object isn't reported as a rename.
            bool renamed = name != displayName;
            name = displayName;
            using (PropertyChangeTracker.StartBatchedUpdate(false))
            {
                if (renamed) NotifyPropertyChanged("shadeName", new DriverEntityValue(displayName));
                // Notify dereferences next throughout, so next must not be null.
                Notify(was, next);
            }
        }

        /// <summary>
        /// Announces each property whose value differs between was and now, or all of them when was
        /// is null. For example, a move from 40 to 60 percent with nothing else changed announces
        /// only openPercent.
        /// </summary>
        private void Notify(ShadeLook was, ShadeLook now)
        {
            // The open percentage is sent as a long.
            if (was == null || was.OpenPercent != now.OpenPercent)
                NotifyPropertyChanged("openPercent", new DriverEntityValue((long)now.OpenPercent));
            if (was == null || was.IsMoving != now.IsMoving)
                NotifyPropertyChanged("isMoving", new DriverEntityValue(now.IsMoving));
            if (was == null || was.CanSetPosition != now.CanSetPosition)
                NotifyPropertyChanged("canSetPosition", new DriverEntityValue(now.CanSetPosition));
            // String fields compare by value, so a status that is null in both looks counts as
            // unchanged.
            if (was == null || was.TileStatus != now.TileStatus)
                NotifyPropertyChanged("tileStatus", new DriverEntityValue(now.TileStatus));
            if (was == null || was.TileIcon != now.TileIcon)
                NotifyPropertyChanged("tileIcon", new DriverEntityValue(now.TileIcon));
            if (was == null || was.BatteryIcon != now.BatteryIcon)
                NotifyPropertyChanged("batteryIcon", new DriverEntityValue(now.BatteryIcon));
            if (was == null || was.HasBattery != now.HasBattery)
                NotifyPropertyChanged("hasBattery", new DriverEntityValue(now.HasBattery));
            if (was == null || was.BatteryText != now.BatteryText)
                NotifyPropertyChanged("batteryText", new DriverEntityValue(now.BatteryText));
            if (was == null || was.Detail != now.Detail)
                NotifyPropertyChanged("detail", new DriverEntityValue(now.Detail));
            // Both indicators read IsOnline, so they are announced together whenever it changes.
            if (was == null || was.IsOnline != now.IsOnline)
            {
                NotifyPropertyChanged("onlineIndicator:isOnline", new DriverEntityValue(now.IsOnline));
                NotifyPropertyChanged("readyIndicator:isReady", new DriverEntityValue(now.IsOnline));
            }
        }
    }
}
