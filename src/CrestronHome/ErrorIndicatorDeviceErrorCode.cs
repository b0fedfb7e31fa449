/*
 * Carries one device error, with its code, message and severity, as an entity data type. The
 * constructor sets all three properties and their setters are private, so outside code can't
 * change an instance after it is built.
 */
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace TriMesh.CrestronHome
{
    /// <summary>
    /// errorIndicator:DeviceErrorCode — one device error with its code, message and severity.
    /// </summary>
    [EntityDataType(Id = "errorIndicator:DeviceErrorCode")]
    public sealed class ErrorIndicatorDeviceErrorCode
    {
        /// <summary>
        /// No argument is checked, so a null code or message is stored as given.
        /// </summary>
        public ErrorIndicatorDeviceErrorCode(string code, string message, ErrorIndicatorDeviceErrorCodeSeverity severity)
        {
            Code = code;
            Message = message;
            Severity = severity;
        }

        [EntityProperty]
        public string Code { get; private set; }

        [EntityProperty]
        public string Message { get; private set; }

        [EntityProperty]
        public ErrorIndicatorDeviceErrorCodeSeverity Severity { get; private set; }
    }
}
