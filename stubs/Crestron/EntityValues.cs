// Stand-in for Crestron's device-driver SDK (no registry serves it): the entity values and logging
// that the driver and a host pass between them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace Crestron.DeviceDrivers.EntityModel
{
    /// <summary>What kind of value a <see cref="DriverEntityValue"/> holds.</summary>
    public enum DriverEntityValueType { String, Boolean, Integer, Map, List }
}

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    /// <summary>One property or argument value: text, a boolean, a whole number, or a map or list of objects.</summary>
    public readonly struct DriverEntityValue
    {
        private readonly object value;

        public DriverEntityValue(string value) : this(DriverEntityValueType.String, value) { }
        public DriverEntityValue(bool value) : this(DriverEntityValueType.Boolean, value) { }
        public DriverEntityValue(long value) : this(DriverEntityValueType.Integer, value) { }

        internal DriverEntityValue(DriverEntityValueType type, object value)
        {
            Type = type;
            this.value = value;
        }

        public DriverEntityValueType Type { get; }

        /// <summary>The value as T; InvalidCastException when it holds another kind.</summary>
        public T GetValue<T>()
        {
            if (value is T held) return held;
            if (value == null && Type == DriverEntityValueType.String && !typeof(T).IsValueType) return default(T);
            throw new InvalidCastException("the value is a " + Type + ", not a " + typeof(T).Name);
        }

        public override string ToString()
        {
            var text = new StringBuilder();
            Render(text, value);
            return text.ToString();
        }

        // Maps and lists of entity data types are written out through their [EntityProperty] members.
        private static void Render(StringBuilder text, object item)
        {
            switch (item)
            {
                case null: text.Append("null"); return;
                case string s: text.Append(s); return;
                case bool b: text.Append(b ? "true" : "false"); return;
                case long or int: text.Append(Convert.ToString(item, CultureInfo.InvariantCulture)); return;
                case Enum: text.Append(item); return;
                case IDictionary map:
                    text.Append('{');
                    string gap = "";
                    foreach (DictionaryEntry entry in map)
                    {
                        text.Append(gap).Append(entry.Key).Append(": ");
                        Render(text, entry.Value);
                        gap = ", ";
                    }
                    text.Append('}');
                    return;
                case IEnumerable list:
                    text.Append('[');
                    string comma = "";
                    foreach (object element in list)
                    {
                        text.Append(comma);
                        Render(text, element);
                        comma = ", ";
                    }
                    text.Append(']');
                    return;
            }
            text.Append('(');
            string separator = "";
            foreach (PropertyInfo property in item.GetType().GetProperties())
            {
                if (property.GetCustomAttribute<EntityPropertyAttribute>() == null) continue;
                text.Append(separator).Append(property.Name).Append('=');
                Render(text, property.GetValue(item));
                separator = ", ";
            }
            text.Append(')');
        }
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Logging
{
    public enum LogEntryLevel { Trace, Debug, Info, Warning, Error }

    /// <summary>
    /// Writes each line at or above the lowest level the host asked for, with its level, to the
    /// writer the host gives (the console, in the example host).
    /// </summary>
    public class DriverControllerLogger
    {
        private readonly TextWriter output;

        public DriverControllerLogger(TextWriter output, LogEntryLevel lowest)
        {
            this.output = TextWriter.Synchronized(output);
            Lowest = lowest;
        }

        public LogEntryLevel Lowest { get; set; }

        public bool IsEnabled(string controllerId, LogEntryLevel level)
        {
            return level >= Lowest;
        }

        public void Log(string controllerId, LogEntryLevel level, string text)
        {
            if (IsEnabled(controllerId, level)) output.WriteLine(level + " [" + controllerId + "] " + text);
        }

        public void Exception(string controllerId, Exception error, string format, params object[] args)
        {
            Log(controllerId, LogEntryLevel.Error, string.Format(CultureInfo.InvariantCulture, format, args) + ": " + error);
        }

        public IComponentLogger GetComponentLogger(string prefix, string component)
        {
            return new ComponentLogger(this, prefix + component);
        }

        private sealed class ComponentLogger : IComponentLogger
        {
            private readonly DriverControllerLogger owner;
            private readonly string name;

            public ComponentLogger(DriverControllerLogger owner, string name)
            {
                this.owner = owner;
                this.name = name;
            }

            public void Log(LogEntryLevel level, string text) { owner.Log(name, level, text); }
        }
    }
}
