/*
 * Holds the identifying details shown for a device tile as an entity data type. The constructor
 * sets all five values, and the private setters keep outside code from changing them. SameAs lets
 * a caller compare two instances by value rather than by reference.
 */
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace TriMesh.CrestronHome
{
    /// <summary>platform:ManagedDevice — identifying details the editor shows for a device tile.</summary>
    [EntityDataType(Id = "platform:ManagedDevice")]
    public sealed class PlatformManagedDevice
    {
        public PlatformManagedDevice(DeviceUxCategory uxCategory, string name, string manufacturer, string model, string serialNumber)
        {
            UxCategory = uxCategory;
            Name = name;
            Manufacturer = manufacturer;
            Model = model;
            SerialNumber = serialNumber;
        }

        [EntityProperty]
        public DeviceUxCategory UxCategory { get; private set; }
        [EntityProperty]
        public string Name { get; private set; }
        [EntityProperty]
        public string Manufacturer { get; private set; }
        [EntityProperty]
        public string Model { get; private set; }
        [EntityProperty]
        public string SerialNumber { get; private set; }

        /// <summary>Field-wise equal.</summary>
        internal bool SameAs(PlatformManagedDevice other)
        {
            // Strings compare with == by value, so two null names count as equal; a null other
            // returns false instead of throwing.
            return other != null && UxCategory == other.UxCategory && Name == other.Name
                && Manufacturer == other.Manufacturer && Model == other.Model && SerialNumber == other.SerialNumber;
        }
    }
}
