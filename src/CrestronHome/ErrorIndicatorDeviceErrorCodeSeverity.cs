using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace TriMesh.CrestronHome
{
    /// <summary>errorIndicator:DeviceErrorCodeSeverity — how seriously the editor should present a device error.</summary>
    [EntityDataType(Id = "errorIndicator:DeviceErrorCodeSeverity")]
    public enum ErrorIndicatorDeviceErrorCodeSeverity
    {
        /// <summary>
        /// Unknown is 0, the value of an unset field. Smaller nonzero values are more serious.
        /// </summary>
        Unknown = 0,
        Error = 1,
        Warning = 2,
        Info = 3
    }
}
