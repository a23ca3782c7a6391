using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// Base of the platform and of every paired device: the entity the host holds, its licence and
    /// its console.
    /// </summary>
    public class CPLLCSDKExtensionBase : DriverEntity
    {
        public class ExtensionSettings
        {
            public bool isExtension;
            public bool isTesting;
        }

        protected readonly DriverControllerCreationArgs creationArgs;
        protected readonly DriverImplementationResources resources;

        /// <summary>The setup definition, for the entity that has one (the platform).</summary>
        protected CPLLCIO io;

        public CPLLCSDKExtensionBase(DriverControllerCreationArgs creationArgs, DriverImplementationResources resources, string id)
            : base(id)
        {
            this.creationArgs = creationArgs;
            this.resources = resources;
        }

        public Action<string> onConsole;

        public ExtensionSettings Settings { get; } = new ExtensionSettings();

        public string Name { get; protected set; }

        public bool isAvailable { get; protected set; }

        /// <summary>Set only by the host's word (onLicenseStateChanged).</summary>
        public bool isLicensed { get; protected set; }

        /// <summary>Commands reach the device only while enabled.</summary>
        public bool isEnabled { get; protected set; }

        public bool isTesting { get; protected set; }

        /// <summary>Nothing in this driver polls (the board pushes), so the platform is the scope.</summary>
        public virtual object pollingScope => this;

        public virtual void onException(string area, Exception ex)
        {
            CrestronConsole.PrintLine(area + ": " + ex);
        }

        /// <summary>Tells the host that this entity's state changed.</summary>
        public void onUpdate()
        {
            NotifyStateChanged();
        }

        /// <summary>Nothing polls: there is nothing to stop.</summary>
        protected void stopPolling()
        {
        }

        /// <summary>Stores the values where getString reads them and records their errors.</summary>
        protected virtual ConfigurationItemErrors ApplyConfigurationItems(
            DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId,
            IDictionary<string, DriverEntityValue?> values)
        {
            io?.apply(values);
            return io?.Errors;
        }

        protected void onIsLicensed()
        {
            isEnabled = true;
            onUpdate();
        }

        protected void onLicenseExpired()
        {
            isEnabled = false;
            onUpdate();
        }

        /// <summary>The device's name and availability, then the host is told.</summary>
        protected void tookState(SOLNOTECBaseDevice device)
        {
            Name = device.Name;
            isAvailable = device.isAvailable;
            onUpdate();
        }

        public override void Dispose()
        {
            isEnabled = false;
            base.Dispose();
        }
    }
}
