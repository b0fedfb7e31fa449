/*
 * Connects the driver to the Crestron device-driver SDK. When the platform asks for a controller,
 * it builds resources and a BridgePlatform from the creation args. It returns a dispatching
 * controller that wraps a configurable entity backed by that platform.
 */
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

using TriMesh.CrestronHome;

public sealed class TriMeshEntryPoint : DriverAssemblyEntryPoint
{
    public override DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args)
    {
        DriverImplementationResources resources = DriverImplementationResources.FromCreationArgs(args, typeof(TriMeshEntryPoint));

        BridgePlatform platform = new BridgePlatform(args, resources);
        // The platform serves both as the entity's backing object and, through
        // ConfigurationController, as its configuration handler.
        return new DispatchingDeviceController(new ConfigurableDriverEntity(platform.ControllerId, platform, platform.ConfigurationController), args, null);
    }
}
