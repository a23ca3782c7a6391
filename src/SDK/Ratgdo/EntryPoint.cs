using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;

namespace SOLNOTEC.SDK.Ratgdo
{
    /// <summary>What the host loads: one ratgdo platform per driver instance.</summary>
    public class EntryPoint : DriverAssemblyEntryPoint
    {
        public override DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args)
        {
            return new Platform.Platform(args, DriverImplementationResources.FromCreationArgs(args, typeof(EntryPoint)));
        }
    }
}
