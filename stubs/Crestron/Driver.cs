// Stand-in for Crestron's device-driver SDK (no registry serves it): how a host loads a driver,
// reaches its root entity and settings, and stops it.
using System;
using System.Collections.Generic;
using System.IO;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Logging;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace Crestron.DeviceDrivers.SDK
{
    /// <summary>The class a driver assembly offers its host.</summary>
    public abstract class DriverAssemblyEntryPoint
    {
        public abstract DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args);
    }

    public abstract class DriverController : IDisposable
    {
        public abstract void Dispose();
    }

    /// <summary>Keeps the driver's root entity where the host can reach it.</summary>
    public sealed class DispatchingDeviceController : DriverController
    {
        public DispatchingDeviceController(ConfigurableDriverEntity root, DriverControllerCreationArgs args, object context)
        {
            Root = root;
        }

        public ConfigurableDriverEntity Root { get; }

        public override void Dispose() { Root.Entity.Dispose(); }
    }

    /// <summary>What the host hands a driver it creates.</summary>
    public sealed class DriverControllerCreationArgs
    {
        public DriverControllerCreationArgs(string driverDataDirectoryPath, DriverControllerLogger logger)
        {
            DriverDataDirectoryPath = driverDataDirectoryPath;
            Logger = logger;
        }

        public string DriverDataDirectoryPath { get; }
        public DriverControllerLogger Logger { get; }
    }

    public sealed class DriverImplementationResources
    {
        private DriverImplementationResources(DriverControllerLogger logger) { Logger = logger; }

        public DriverControllerLogger Logger { get; }

        public static DriverImplementationResources FromCreationArgs(DriverControllerCreationArgs args, Type entryPoint)
        {
            return new DriverImplementationResources(args.Logger);
        }
    }

    /// <summary>An entity the host holds, with its id and its settings controller, if any.</summary>
    public sealed class ConfigurableDriverEntity
    {
        public ConfigurableDriverEntity(string id, ReflectedAttributeDriverEntity entity, DataDrivenConfigurationController configuration)
        {
            Id = id;
            Entity = entity;
            Configuration = configuration;
        }

        public string Id { get; }
        public ReflectedAttributeDriverEntity Entity { get; }
        public DataDrivenConfigurationController Configuration { get; }
    }

    /// <summary>The errors a settings form gets back: by item id, and one for the whole form.</summary>
    public sealed class ConfigurationItemErrors
    {
        public ConfigurationItemErrors(IDictionary<string, string> itemErrors, string formError)
        {
            ItemErrors = itemErrors ?? new Dictionary<string, string>();
            FormError = formError;
        }

        public IDictionary<string, string> ItemErrors { get; }
        public string FormError { get; }
    }

    public sealed class DataDrivenConfigurationControllerArgs
    {
        private DataDrivenConfigurationControllerArgs(string controllerId) { ControllerId = controllerId; }

        public string ControllerId { get; }

        public static DataDrivenConfigurationControllerArgs FromResources(DriverControllerCreationArgs args,
            DriverImplementationResources resources, string controllerId)
        {
            return new DataDrivenConfigurationControllerArgs(controllerId);
        }
    }

    /// <summary>A driver's settings: the host applies values, the driver hands values back to store.</summary>
    public abstract class DataDrivenConfigurationController
    {
        /// <summary>Next on a setup step, Restore to the defaults, or a plain Apply from the settings page.</summary>
        public enum ApplyConfigurationAction { Apply, Next, Restore }

        /// <summary>Values the driver wants the host to store, by item id.</summary>
        public event Action<IList<KeyValuePair<string, DriverEntityValue?>>> ValuesChanged;

        /// <summary>Null when the values are accepted.</summary>
        public abstract ConfigurationItemErrors ApplyConfiguration(ApplyConfigurationAction action, string stepId,
            IDictionary<string, DriverEntityValue?> values);

        public void NotifyValuesChanged(IEnumerable<KeyValuePair<string, DriverEntityValue?>> values)
        {
            Action<IList<KeyValuePair<string, DriverEntityValue?>>> raise = ValuesChanged;
            if (raise != null) raise(new List<KeyValuePair<string, DriverEntityValue?>>(values));
        }
    }

    public sealed class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        private readonly Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply;

        /// <summary>The two further handlers are ones this driver leaves null; the stand-in takes no others.</summary>
        public DelegateDataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args,
            Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply,
            Delegate otherHandler, Delegate anotherHandler)
        {
            this.apply = apply;
        }

        public override ConfigurationItemErrors ApplyConfiguration(ApplyConfigurationAction action, string stepId,
            IDictionary<string, DriverEntityValue?> values)
        {
            return apply(action, stepId, values);
        }
    }

    /// <summary>A page layout file; its value is the file's text.</summary>
    public sealed class UiDefinitionProperty
    {
        private readonly string path;
        private readonly IComponentLogger logger;

        public UiDefinitionProperty(string path, IComponentLogger logger)
        {
            this.path = path;
            this.logger = logger;
        }

        public DriverEntityValue? GetValue(object owner, object context)
        {
            try
            {
                return new DriverEntityValue(File.ReadAllText(path));
            }
            catch (IOException error)
            {
                if (logger != null) logger.Log(LogEntryLevel.Warning, "Could not read " + path + ": " + error.Message);
                return null;
            }
        }
    }

    /// <summary>extension:doCommand — runs the command named in "command", with the other arguments.</summary>
    public sealed class ExtensionDoCommandExecutor : IEntityCommandExecutor
    {
        private readonly Func<string, EntityCommandHandler> getCommand;
        private readonly IComponentLogger logger;

        public ExtensionDoCommandExecutor(Func<string, EntityCommandHandler> getCommand, IComponentLogger logger)
        {
            this.getCommand = getCommand;
            this.logger = logger;
        }

        public DriverEntityValue? Execute(IDictionary<string, DriverEntityValue> arguments)
        {
            DriverEntityValue named;
            string id = arguments.TryGetValue("command", out named) ? named.GetValue<string>() : null;
            EntityCommandHandler command = getCommand(id);
            if (command != null) return command(arguments);
            if (logger != null) logger.Log(LogEntryLevel.Warning, "No command " + id + ".");
            return null;
        }
    }

    /// <summary>extension:setPropertyValue — sets "property" to "value" through its set command (openPercent through setOpenPercent).</summary>
    public sealed class ExtensionSetPropertyValueExecutor : IEntityCommandExecutor
    {
        private readonly ExtensionDoCommandExecutor commands;

        public ExtensionSetPropertyValueExecutor(Func<string, EntityCommandHandler> getCommand, IComponentLogger logger)
        {
            commands = new ExtensionDoCommandExecutor(getCommand, logger);
        }

        public DriverEntityValue? Execute(IDictionary<string, DriverEntityValue> arguments)
        {
            string property = arguments["property"].GetValue<string>();
            return commands.Execute(new Dictionary<string, DriverEntityValue>
            {
                { "command", new DriverEntityValue("set" + char.ToUpperInvariant(property[0]) + property.Substring(1)) },
                { "value", arguments["value"] },
            });
        }
    }
}
