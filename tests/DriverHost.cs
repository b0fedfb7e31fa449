using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Logging;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using TriMesh.BridgeStandIn;
using Action = Crestron.DeviceDrivers.SDK.DataDrivenConfigurationController.ApplyConfigurationAction;

namespace TriMesh.Tests
{
    /// <summary>Plays Crestron Home's part: loads the driver through its entry point, applies
    /// settings, reads properties, runs commands and keeps what the driver hands back to store.</summary>
    internal sealed class DriverHost : IDisposable
    {
        public const string Token = "siapi_tested";

        public readonly Lines Log = new Lines();
        /// <summary>
        /// Locked on itself, since ValuesChanged fires on driver threads while tests read the
        /// dictionary.
        /// </summary>
        public readonly Dictionary<string, DriverEntityValue?> Stored = new Dictionary<string, DriverEntityValue?>();
        public readonly DispatchingDeviceController Controller;

        public DriverHost()
        {
            var args = new DriverControllerCreationArgs(AppContext.BaseDirectory, new DriverControllerLogger(Log, LogEntryLevel.Debug));
            // Root, its configuration and its children are all reached through this controller.
            Controller = (DispatchingDeviceController)new TriMeshEntryPoint().CreateDriverControllerInstance(args);
            Controller.Root.Configuration.ValuesChanged += values =>
            {
                // A later value for the same key replaces the earlier one, so Stored holds only
                // the latest.
                lock (Stored) foreach (KeyValuePair<string, DriverEntityValue?> pair in values) Stored[pair.Key] = pair.Value;
            };
        }

        public ReflectedAttributeDriverEntity Root { get { return Controller.Root.Entity; } }

        /// <summary>Item ids and values in turn: a string, a long, or null for an empty value.</summary>
        public ConfigurationItemErrors Apply(Action action, string step, params object[] items)
        {
            var values = new Dictionary<string, DriverEntityValue?>();
            // items alternate id and value, so the count must be even; a long becomes a numeric
            // value, and any other non-null value must be a string or the cast throws.
            for (int i = 0; i < items.Length; i += 2)
                values[(string)items[i]] = items[i + 1] == null ? null
                    : items[i + 1] is long number ? new DriverEntityValue(number) : new DriverEntityValue((string)items[i + 1]);
            return Controller.Root.Configuration.ApplyConfiguration(action, step, values);
        }

        /// <summary>The settings an installer gives for this bridge, closing the setup with Next.</summary>
        public ConfigurationItemErrors Connect(BridgeServer bridge)
        {
            return Apply(Action.Next, null, "_Host_", "127.0.0.1", "_Port_", (long)bridge.Port, "ApiToken", Token, "CertificateCheck", "Off");
        }

        public string Text(string property, string child = null)
        {
            // Gives null when the child does not exist yet or the property has no value, so
            // WaitFor can poll before the driver has built the entity.
            ReflectedAttributeDriverEntity entity = child == null ? Root : Child(child);
            DriverEntityValue? value = entity == null ? null : entity.GetPropertyValue(property);
            return value.HasValue ? value.Value.ToString() : null;
        }

        public ReflectedAttributeDriverEntity Child(string id)
        {
            foreach (ConfigurableDriverEntity child in Root.SubControllers) if (child.Id == id) return child.Entity;
            return null;
        }

        public void Run(string child, string command, params object[] arguments)
        {
            var values = new Dictionary<string, DriverEntityValue>();
            for (int i = 0; i < arguments.Length; i += 2)
                values[(string)arguments[i]] = arguments[i + 1] is long number ? new DriverEntityValue(number) : new DriverEntityValue((string)arguments[i + 1]);
            // The child must exist already, since Child returns null for an unknown id.
            Child(child).RunCommand(command, values);
        }

        public static BridgeServer StartBridge(string devicesJson = null, int port = 0, TextWriter log = null)
        {
            // A null list falls back to devices.json beside the test binaries; the port, 0 by
            // default, goes straight to Start, and tests read the one in use back from Port.
            var bridge = new BridgeServer(Token, devicesJson ?? File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "devices.json")), log ?? TextWriter.Null);
            bridge.Start(port);
            return bridge;
        }

        public static void WaitFor(Func<bool> condition, string what, int seconds = 20)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                // The timeout is checked only after the condition fails, so a condition that is
                // already true returns at once; otherwise it is polled every 50 ms.
                if (clock.Elapsed > TimeSpan.FromSeconds(seconds)) throw new TimeoutException("Waited " + seconds + " s for " + what);
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Disposing the controller runs the driver's stop, which the Stop test relies on for the
        /// final save and the hang-up.
        /// </summary>
        public void Dispose() { Controller.Dispose(); }
    }

    /// <summary>Lines written from any thread, read as one text.</summary>
    internal sealed class Lines : TextWriter
    {
        /// <summary>
        /// Every write and read locks this builder, because the driver writes from its own threads.
        /// </summary>
        private readonly StringBuilder text = new StringBuilder();

        public override Encoding Encoding { get { return Encoding.UTF8; } }

        /// <summary>
        /// TextWriter's other Write overloads arrive here one character at a time;
        /// WriteLine(string) is overridden so a whole line goes in under one lock and cannot
        /// interleave with another thread's.
        /// </summary>
        public override void Write(char value) { lock (text) text.Append(value); }

        public override void WriteLine(string value) { lock (text) text.Append(value).Append('\n'); }

        /// <summary>
        /// Checks a snapshot of the text, taken under the lock.
        /// </summary>
        public bool Has(string part) { return ToString().Contains(part); }

        public override string ToString() { lock (text) return text.ToString(); }
    }
}
