// Stand-in for Crestron's device-driver SDK (no registry serves it): the attributes that mark an
// entity's properties, commands and data types.
using System;
using Crestron.DeviceDrivers.EntityModel;

namespace Crestron.DeviceDrivers.SDK.EntityModel.Attributes
{
    /// <summary>
    /// Plain attribute classes that only hold their settings; the reflecting entity reads just the
    /// Id of the property and command attributes, falling back to the member's name.
    /// </summary>
    public enum DeviceUxCategory { Shade }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Enum)]
    public sealed class EntityDataTypeAttribute : Attribute
    {
        public string Id { get; set; }
    }

    /// <summary>A readable property; with no Id it goes by its member name.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class EntityPropertyAttribute : Attribute
    {
        public string Id { get; set; }
        public DriverEntityValueType Type { get; set; }
        public string ItemTypeRef { get; set; }
        public double RangeMinimum { get; set; }
        public double RangeMaximum { get; set; }
        public double RangeStepSize { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class EntityPropertyMetadataAttribute : Attribute
    {
        public bool Programmable { get; set; }
        public bool ExtensionUiProperty { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class EntityCommandAttribute : Attribute
    {
        public string Id { get; set; }
        public string NameLocalizationKey { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class EntityCommandMetadataAttribute : Attribute
    {
        public bool Programmable { get; set; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class EntityParameterAttribute : Attribute
    {
        public double RangeMinimum { get; set; }
        public double RangeMaximum { get; set; }
    }
}
