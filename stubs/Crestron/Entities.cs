// Stand-in for Crestron's device-driver SDK (no registry serves it): an entity read from its own
// attributes, so a host can read its properties, run its commands and follow its changes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Logging;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    /// <summary>A component's own logger, handed to the SDK's helpers.</summary>
    public interface IComponentLogger
    {
        /// <summary>
        /// Builds each entity's tables of properties and commands by reflection when its
        /// constructor runs, keyed by the attribute's Id or else the member name, and lets
        /// subclasses add more through AddProperty and AddCommand. A property is read fresh from
        /// its getter on every GetPropertyValue. A command's arguments are matched to method
        /// parameters by name and converted to string, to bool, or else from a long. Subclasses
        /// report changes through NotifyPropertyChanged, which raises PropertyChanged at once, and
        /// replace their children through UpdateSubControllers; SubControllers hands out a copy of
        /// that list taken under a lock. PropertyChangeTracker's batches do nothing when disposed,
        /// so no change waits for a batch to close.
        /// </summary>
        void Log(LogEntryLevel level, string text);
    }

    /// <summary>Runs one command with its arguments, by parameter name.</summary>
    public delegate DriverEntityValue? EntityCommandHandler(IDictionary<string, DriverEntityValue> arguments);

    /// <summary>A command the entity takes from an SDK helper rather than from its own methods.</summary>
    public interface IEntityCommandExecutor
    {
        DriverEntityValue? Execute(IDictionary<string, DriverEntityValue> arguments);
    }

    /// <summary>Batches property changes; this stand-in passes them on as they come.</summary>
    public sealed class PropertyChangeTracker
    {
        public IDisposable StartBatchedUpdate(bool forceNotify) { return new Batch(); }

        private sealed class Batch : IDisposable
        {
            public void Dispose() { }
        }
    }

    public abstract class ReflectedAttributeDriverEntity : IDisposable
    {
        private readonly Dictionary<string, Func<DriverEntityValue?>> properties = new Dictionary<string, Func<DriverEntityValue?>>();
        private readonly Dictionary<string, EntityCommandHandler> commands = new Dictionary<string, EntityCommandHandler>();
        private readonly List<ConfigurableDriverEntity> subControllers = new List<ConfigurableDriverEntity>();

        protected ReflectedAttributeDriverEntity(string controllerId)
        {
            ControllerId = controllerId;
            PropertyChangeTracker = new PropertyChangeTracker();
            foreach (PropertyInfo property in GetType().GetProperties())
            {
                EntityPropertyAttribute marked = property.GetCustomAttribute<EntityPropertyAttribute>();
                if (marked != null) properties[marked.Id ?? property.Name] = () => ValueOf(property.GetValue(this));
            }
            foreach (MethodInfo method in GetType().GetMethods())
            {
                EntityCommandAttribute marked = method.GetCustomAttribute<EntityCommandAttribute>();
                if (marked != null) commands[marked.Id ?? method.Name] = arguments => Invoke(method, arguments);
            }
        }

        public string ControllerId { get; }

        public PropertyChangeTracker PropertyChangeTracker { get; }

        /// <summary>Raised with the controller id, the property id and the new value.</summary>
        public event Action<string, string, DriverEntityValue> PropertyChanged;

        /// <summary>The children this entity has handed to the host.</summary>
        public IList<ConfigurableDriverEntity> SubControllers
        {
            get { lock (subControllers) return subControllers.ToArray(); }
        }

        public IEnumerable<string> PropertyIds { get { return properties.Keys; } }

        /// <summary>A property's current value, or null when the entity has no such property.</summary>
        public DriverEntityValue? GetPropertyValue(string id)
        {
            Func<DriverEntityValue?> read;
            return properties.TryGetValue(id, out read) ? read() : null;
        }

        /// <summary>Runs a command by id; KeyNotFoundException when there is none.</summary>
        public DriverEntityValue? RunCommand(string id, IDictionary<string, DriverEntityValue> arguments)
        {
            EntityCommandHandler command = GetCommand(id);
            if (command == null) throw new KeyNotFoundException(ControllerId + " has no command " + id);
            return command(arguments ?? new Dictionary<string, DriverEntityValue>());
        }

        public EntityCommandHandler GetCommand(string id)
        {
            EntityCommandHandler command;
            return id != null && commands.TryGetValue(id, out command) ? command : null;
        }

        protected void NotifyPropertyChanged(string id, DriverEntityValue value)
        {
            Action<string, string, DriverEntityValue> raise = PropertyChanged;
            if (raise != null) raise(ControllerId, id, value);
        }

        protected DriverEntityValue CreateValueForObjects<T>(ICollection<T> items)
        {
            return new DriverEntityValue(DriverEntityValueType.List, items);
        }

        protected DriverEntityValue CreateValueForEntries<T>(IDictionary<string, T> entries)
        {
            return new DriverEntityValue(DriverEntityValueType.Map, entries);
        }

        protected void UpdateSubControllers(IEnumerable<ConfigurableDriverEntity> added, IEnumerable<string> removedIds)
        {
            lock (subControllers)
            {
                if (removedIds != null) subControllers.RemoveAll(child => new List<string>(removedIds).Contains(child.Id));
                subControllers.AddRange(added);
            }
        }

        protected void AddProperty(object owner, string id, UiDefinitionProperty property)
        {
            properties[id] = () => property.GetValue(owner, null);
        }

        protected void AddCommand(object owner, string id, IEntityCommandExecutor executor)
        {
            commands[id] = executor.Execute;
        }

        public virtual void Dispose() { }

        private DriverEntityValue? Invoke(MethodInfo method, IDictionary<string, DriverEntityValue> arguments)
        {
            ParameterInfo[] parameters = method.GetParameters();
            object[] values = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                DriverEntityValue given;
                if (!arguments.TryGetValue(parameters[i].Name, out given))
                    throw new ArgumentException("the command " + method.Name + " needs its " + parameters[i].Name);
                Type type = parameters[i].ParameterType;
                values[i] = type == typeof(string) ? given.GetValue<string>()
                    : type == typeof(bool) ? given.GetValue<bool>()
                    : Convert.ChangeType(given.GetValue<long>(), type);
            }
            return ValueOf(method.Invoke(this, values));
        }

        private static DriverEntityValue? ValueOf(object value)
        {
            switch (value)
            {
                case null: return null;
                case DriverEntityValue entityValue: return entityValue;
                case string text: return new DriverEntityValue(text);
                case bool flag: return new DriverEntityValue(flag);
                case int or long: return new DriverEntityValue(Convert.ToInt64(value));
                case IDictionary: return new DriverEntityValue(DriverEntityValueType.Map, value);
                case IEnumerable: return new DriverEntityValue(DriverEntityValueType.List, value);
                default: return new DriverEntityValue(value.ToString());
            }
        }
    }
}
