// Stand-in for the entity model of Crestron's driver SDK (Crestron.DeviceDrivers.EntityModel,
// .EntityModel.Data and .SDK.EntityModel), which no registry serves: the object the host holds for
// each driver instance and paired device, the base the driver's entities derive from, and the value
// type of configuration items.
using System;
using Crestron.DeviceDrivers.SDK;

namespace Crestron.DeviceDrivers.EntityModel
{
    /// <summary>What the host holds: an id, the setup controller, and a notice of each state change.</summary>
    public abstract class DriverController : IDisposable
    {
        protected DriverController(string controllerId)
        {
            ControllerId = controllerId;
        }

        public string ControllerId { get; }

        /// <summary>The setup steps and items the host shows, and where it applies them.</summary>
        public DataDrivenConfigurationController ConfigurationController { get; protected set; }

        /// <summary>Raised when the entity's state changed; the host then reads it again.</summary>
        public event Action<DriverController> StateChanged;

        protected void NotifyStateChanged()
        {
            StateChanged?.Invoke(this);
        }

        /// <summary>The host lets go of the entity: no more notices.</summary>
        public virtual void Dispose()
        {
            StateChanged = null;
        }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    /// <summary>The base a driver's own entities derive from.</summary>
    public abstract class DriverEntity : Crestron.DeviceDrivers.EntityModel.DriverController
    {
        protected DriverEntity(string controllerId) : base(controllerId)
        {
        }
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    /// <summary>One value of a configuration item.</summary>
    public struct DriverEntityValue
    {
        public DriverEntityValue(object value)
        {
            Value = value;
        }

        public object Value { get; }

        public override string ToString() => Value?.ToString() ?? string.Empty;
    }
}
