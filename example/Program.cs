// The host's part in one short example: loads the driver as Crestron Home does, with the SDK
// stand-in, takes typed commands and keeps the stored settings in the data directory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Logging;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Action = Crestron.DeviceDrivers.SDK.DataDrivenConfigurationController.ApplyConfigurationAction;

/// <summary>
/// Runs the driver in a console. Main creates its controller, subscribes to every entity's property
/// changes and hands back any saved configuration values. It then reads commands line by line until
/// quit or the end of input. Configuration commands go through the root's ApplyConfiguration and,
/// once accepted, are written to settings.json beside the program; the root's ValuesChanged event
/// writes there through the same Store. Entity commands reach a child found by id among the root's
/// SubControllers. Every other method reads driver, so Main must set it before calling any of them.
/// </summary>
public static class Program
{
    /// <summary>
    /// The same directory is handed to the driver as its data directory in Main.
    /// </summary>
    private static readonly string DataDirectory = AppContext.BaseDirectory;
    private static readonly string StoreFile = Path.Combine(DataDirectory, "settings.json");
    /// <summary>
    /// Entities that already have a change handler. Follow checks this set, so a child listed again
    /// by a later managedDevices change isn't subscribed twice.
    /// </summary>
    private static readonly HashSet<ReflectedAttributeDriverEntity> Followed = new HashSet<ReflectedAttributeDriverEntity>();
    /// <summary>
    /// Mirror of settings.json, keyed by configuration item id. Integer values are kept as numbers
    /// and all others as strings; Store edits it and then rewrites the whole file.
    /// </summary>
    private static JsonObject stored = new JsonObject();
    private static DispatchingDeviceController driver;

    public static void Main(string[] args)
    {
        // --debug anywhere among the arguments lowers the log level to Trace.
        bool debug = Array.IndexOf(args, "--debug") >= 0;
        var logger = new DriverControllerLogger(Console.Out, debug ? LogEntryLevel.Trace : LogEntryLevel.Info);
        driver = (DispatchingDeviceController)new TriMeshEntryPoint().CreateDriverControllerInstance(
            new DriverControllerCreationArgs(DataDirectory, logger));
        Follow(driver.Root.Entity);
        // Values the driver reports as changed are saved through the same Store that typed
        // commands use.
        driver.Root.Configuration.ValuesChanged += Store;

        if (File.Exists(StoreFile))
        {
            stored = JsonNode.Parse(File.ReadAllText(StoreFile)).AsObject();
            var values = new Dictionary<string, DriverEntityValue?>();
            foreach (KeyValuePair<string, JsonNode> item in stored)
                values[item.Key] = item.Key == "_Port_" ? new DriverEntityValue((long)item.Value) : new DriverEntityValue((string)item.Value);
            Console.WriteLine("Handing back the stored settings.");
            // The saved values go back as one Apply with no step, and the outcome is printed like
            // a typed command's.
            Report(driver.Root.Configuration.ApplyConfiguration(Action.Apply, null, values));
        }

        Console.WriteLine("Commands: next STEP item=value..., apply item=value..., restore item..., show [CHILD], "
            + "run CHILD COMMAND [VALUE], do CHILD COMMAND [VALUE], set CHILD PROPERTY VALUE, quit");
        for (string line = Console.ReadLine(); line != null; line = Console.ReadLine())
        {
            // Words are split on spaces with empty entries dropped, so a typed value can't contain
            // a space.
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            if (words[0] == "quit") break;
            // A missing word makes Obey throw IndexOutOfRangeException; it is caught here,
            // printed, and the loop reads the next line.
            try { Obey(words); }
            catch (Exception error) { Console.WriteLine("That did not work: " + error.Message); }
        }
        driver.Dispose();
    }

    private static void Obey(string[] words)
    {
        switch (words[0])
        {
            // For "next STEP a=1 b=2", words[1] is the step and the pairs start at index 2.
            case "next": Apply(Action.Next, words[1], words, 2); break;
            case "apply": Apply(Action.Apply, null, words, 1); break;
            case "restore": Apply(Action.Restore, null, words, 1); break;
            case "show":
                ReflectedAttributeDriverEntity entity = words.Length > 1 ? Child(words[1]) : driver.Root.Entity;
                foreach (string id in entity.PropertyIds) Console.WriteLine("  " + id + " = " + Clip(entity.GetPropertyValue(id)));
                break;
            case "run": Child(words[1]).RunCommand(words[2], Arguments("value", words, 3)); break;
            case "do":
                IDictionary<string, DriverEntityValue> arguments = Arguments("value", words, 3);
                arguments["command"] = new DriverEntityValue(words[2]);
                // "do CHILD open 5" runs extension:doCommand with command "open" and value 5 as an
                // integer.
                Child(words[1]).RunCommand("extension:doCommand", arguments);
                break;
            case "set":
                IDictionary<string, DriverEntityValue> setting = Arguments("value", words, 3);
                setting["property"] = new DriverEntityValue(words[2]);
                Child(words[1]).RunCommand("extension:setPropertyValue", setting);
                break;
            default: Console.WriteLine("Not a command: " + words[0]); break;
        }
    }

    private static void Apply(Action action, string step, string[] words, int from)
    {
        var values = new Dictionary<string, DriverEntityValue?>();
        for (int i = from; i < words.Length; i++)
        {
            int equals = words[i].IndexOf('=');
            string item = equals < 0 ? words[i] : words[i].Substring(0, equals);
            string text = equals < 0 ? null : words[i].Substring(equals + 1);
            // A word without '=' gives a null value, which restore uses to name an item to clear.
            // _Port_ must parse as a long, or a FormatException reaches Main's loop.
            values[item] = text == null ? null : item == "_Port_" ? new DriverEntityValue(long.Parse(text)) : new DriverEntityValue(text);
        }
        ConfigurationItemErrors errors = driver.Root.Configuration.ApplyConfiguration(action, step, values);
        Report(errors);
        // Rejected values are reported but never stored.
        if (errors != null) return;
        var accepted = new List<KeyValuePair<string, DriverEntityValue?>>(values);
        // Restore stores every named item as null, which Store turns into removing its key;
        // "restore _Port_" drops _Port_ from settings.json.
        Store(action == Action.Restore ? accepted.ConvertAll(pair => new KeyValuePair<string, DriverEntityValue?>(pair.Key, null)) : accepted);
    }

    private static void Report(ConfigurationItemErrors errors)
    {
        if (errors == null) { Console.WriteLine("Accepted."); return; }
        foreach (KeyValuePair<string, string> item in errors.ItemErrors) Console.WriteLine("  " + item.Key + ": " + item.Value);
        Console.WriteLine("  form: " + errors.FormError);
    }

    /// <summary>Keeps the values as Crestron Home does, for the next start; an empty one is dropped.</summary>
    private static void Store(IList<KeyValuePair<string, DriverEntityValue?>> values)
    {
        // Calls from the command loop and from the driver's ValuesChanged event take this lock, so
        // their edits to stored and the file write don't interleave.
        lock (StoreFile)
        {
            foreach (KeyValuePair<string, DriverEntityValue?> pair in values)
            {
                // A null value removes the item; Integer values are written as numbers and every
                // other type is read as a string.
                if (!pair.Value.HasValue) stored.Remove(pair.Key);
                else if (pair.Value.Value.Type == Crestron.DeviceDrivers.EntityModel.DriverEntityValueType.Integer) stored[pair.Key] = pair.Value.Value.GetValue<long>();
                else stored[pair.Key] = pair.Value.Value.GetValue<string>();
            }
            // The whole object is rewritten on every call, not only the changed items.
            File.WriteAllText(StoreFile, stored.ToJsonString());
        }
    }

    private static IDictionary<string, DriverEntityValue> Arguments(string name, string[] words, int at)
    {
        var arguments = new Dictionary<string, DriverEntityValue>();
        // Only words[at] becomes the argument. With "set CHILD label Living room" the value is
        // "Living" and "room" is dropped. A word that parses as a long, like "50", is passed as an
        // integer.
        if (words.Length > at) arguments[name] = long.TryParse(words[at], out long number) ? new DriverEntityValue(number) : new DriverEntityValue(words[at]);
        return arguments;
    }

    private static ReflectedAttributeDriverEntity Child(string id)
    {
        // Walks the root's current children; an unknown id throws ArgumentException, which Main's
        // loop reports.
        foreach (ConfigurableDriverEntity child in driver.Root.Entity.SubControllers) if (child.Id == id) return child.Entity;
        throw new ArgumentException("no child " + id);
    }

    /// <summary>Prints each change; a new child is followed once the managed devices list it.</summary>
    private static void Follow(ReflectedAttributeDriverEntity entity)
    {
        // Only the set check is under the lock; Add returns false when the entity already has its
        // handler.
        lock (Followed) if (!Followed.Add(entity)) return;
        entity.PropertyChanged += (controller, property, value) =>
        {
            Console.WriteLine(controller + " " + property + " = " + Clip(value));
            // A change to the managed-devices list re-walks all children, and those already
            // followed are skipped by the check above.
            if (property == "platform:managedDevices")
                foreach (ConfigurableDriverEntity child in driver.Root.Entity.SubControllers) Follow(child.Entity);
        };
    }

    private static string Clip(DriverEntityValue? value)
    {
        string text = value.HasValue ? value.Value.ToString() : "(none)";
        // Only text over 160 characters is cut and has its newlines flattened. A 200-character
        // value prints as its first 160 plus "...", 163 in all.
        return text.Length <= 160 ? text : text.Substring(0, 160).Replace('\n', ' ') + "...";
    }
}
