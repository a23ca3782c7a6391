/*
 * Hosts a Ratgdo garage controller on the SDK platform. It declares a one-step setup with an IP
 * Address item, wires the SOLNOTECRatgdo driver's callbacks to the platform, and turns devices the
 * driver reports into paired extensions. Applying a new address records it and queues
 * repairConnections on the thread pool; that method links the driver to the address and then calls
 * linkDone or schedules another attempt through linkAgain. repairSyncObject orders the end of a
 * repair against onAdd, so a link in progress gets one onEnd when it finishes rather than one per
 * device. Dispose sets isDisposing first, so background repairs and late device adds stop touching
 * the platform.
 */
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Platform;
using System;
using System.Collections.Generic;
using System.Threading;
using static SOLNOTEC.SDK.Definitions;
using static SOLNOTEC.SDK.Platform.Interfaces;

namespace SOLNOTEC.SDK.Ratgdo.Platform
{
    public class Platform : CPLLCSDKPlatform
    {
        #region Members

        /// <summary>
        /// Static, so every Platform instance shares this one descriptor; its URL is also
        /// registered through addLM.
        /// </summary>
        private static SOLNOTECBaseDevice ratgdoDevice = new SOLNOTECBaseDevice
        {
            Name = "SOLNOTEC Ratgdo",
            URL = "https://www.ratcloud.llc/device/ratgdo",
        };

        /// <summary>
        /// Last address accepted by an apply, compared with each new apply so unchanged values are
        /// skipped. It is cleared after a failed link, so reapplying the same address retries.
        /// </summary>
        private String IPAddress = null;

        /// <summary>
        /// Most recently requested address. It is volatile because repairConnections reads it on a
        /// pool thread to tell whether a newer request has replaced its own attempt.
        /// </summary>
        private volatile String passedIPAddress = null;

        private readonly Object repairSyncObject = new object();

        /// <summary>
        /// True while ratgdoDriver.Link runs; it is read and written only under repairSyncObject,
        /// and it makes onAdd hold back onEnd.
        /// </summary>
        private Boolean isRepairing = false;

        /// <summary>
        /// Volatile so pool threads see the flag set by Dispose without taking the lock.
        /// </summary>
        private volatile Boolean isDisposing = false;

        private readonly SOLNOTECRatgdo ratgdoDriver = new SOLNOTECRatgdo();

        #endregion Members

        #region implements IKeyed

        /// <summary>
        /// A failure in either setup step is reported through onException rather than thrown, so
        /// the object is still constructed.
        /// </summary>
        public Platform(DriverControllerCreationArgs args, DriverImplementationResources resources) :
            base(args, resources, ratgdoDevice, "Ratgdo", "SOLNOTEC.SDK.Ratgdo.Platform")
        {
            try
            {
                intializeDriverDefinitions();
                intializeControlledDriverSetup();
            }
            catch (Exception ex)
            {
                onException("SOLNOTEC.SDK.Ratgdo.Platform.CTOR", ex);
            }
        }

        public override void Dispose()
        {
            onConsole?.Invoke("SOLNOTEC.SDK.Ratgdo.Platform.Dispose()");

            // Set before the driver is disposed, so a repair that finishes during shutdown skips
            // onEnd, linkDone and linkAgain, and onAdd ignores new devices.
            isDisposing = true;

            ratgdoDriver.Dispose();

            base.Dispose();
        }

        #endregion implements IKeyed

        #region Overrides

        protected override void handleDebug()
        {
            onConsole?.Invoke("SOLNOTEC.SDK.Ratgdo.Platform.handleDebug()");
            base.handleDebug();
            // Passed to the driver again after base.handleDebug, so the driver logs through
            // whatever delegate onConsole holds once the base has run.
            ratgdoDriver.setConsole(onConsole);
        }

        #endregion Overrides

        #region Private Methods

        private void intializeDriverDefinitions()
        {
            onConsole?.Invoke("SOLNOTEC.SDK.Ratgdo.Platform.intializeDriverDefinitions()");

            setDefinition(new CPLLCIO(getCreationArgs(), getResources()));

            if (isPartnerControlled())
            {
                // The definition's console output goes to toConsole only when the platform is
                // partner-controlled; otherwise it is left unset here.
                getDefinition().onConsole = toConsole;
            }

            getDefinition().onException = onException;

            getDefinition().addStep("Setup");

            getDefinition().addLM(ratgdoDevice.URL);

            // The only configuration item, read back in ApplyConfigurationItems; errorsOn below
            // ties the keep-alive message key to it.
            getDefinition().addString("IPAddress", "IP Address", "127.0.0.1");

            getDefinition().errorsOn("msgVSAlertKeepAliveRemoteIP", "IPAddress");

            CPLLCIO.fillIn(getDefinition().Args.Definition.Items);

            // Setup the Controller
            ConfigurationController = new DelegateDataDrivenConfigurationController(
                getDefinition().Args, ApplyConfigurationItems, null, null);

            // The definition and the platform share one controller, and its apply callback is this
            // class's ApplyConfigurationItems.
            getDefinition().ConfigurationController = ConfigurationController;
        }

        private void intializeControlledDriverSetup()
        {
            onConsole?.Invoke("SOLNOTEC.SDK.Ratgdo.Platform.intializeControlledDriverSetup()");

            // Subscribe to events from the central driver implementation
            ratgdoDriver.onException = onException;
            ratgdoDriver.onError = onError;
            // Reports of an invalid address and of a failed connection both go to
            // invalidIPAddress.
            ratgdoDriver.onInvalidIP = invalidIPAddress;
            ratgdoDriver.onInvalidConnection = invalidIPAddress;
            ratgdoDriver.onAdd = onAdd;
            ratgdoDriver.onUpdate = onUpdateRatgdo;
            ratgdoDriver.setConsole(onConsole);
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(
            DataDrivenConfigurationController.ApplyConfigurationAction action, String stepId,
            IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke(String.Format("{0}.ApplyConfigurationItems(action:{1}, stepId:{2})",
                "Ratgdo", action, stepId));

            try
            {
                // Discovery applies return null without calling the base or touching the address.
                if (stepId == "Discovery")
                    return null;

                base.ApplyConfigurationItems(action, stepId, values);

                // && binds tighter than ||, so this means DeviceCreation on any step, or Apply on
                // the Setup step. Either case counts only when the base apply left no item errors.
                if ((action == DataDrivenConfigurationController.ApplyConfigurationAction.DeviceCreation
                        ||
                        action == DataDrivenConfigurationController.ApplyConfigurationAction.Apply
                            && stepId == "Setup")
                    && configurationItemErrors().Count == 0)
                {
                    // Null reads as empty and whitespace is trimmed, so re-entering the same
                    // address with extra spaces does not count as a change.
                    var ipAddress = (getDefinition().getString("IPAddress") ?? String.Empty).Trim();
                    if (ipAddress != IPAddress)
                    {
                        IPAddress = ipAddress;
                        // passedIPAddress is updated before the work is queued, so an older repair
                        // still running sees the new value and discards its own result.
                        passedIPAddress = ipAddress;

                        linkDone();
                        // Linking runs on a pool thread, so the apply returns without waiting for
                        // ratgdoDriver.Link.
                        ThreadPool.QueueUserWorkItem(state => repairConnections(ipAddress));
                    }
                }
            }
            catch (Exception ex)
            {
                onException("SOLNOTEC.SDK.Ratgdo.Platform.ApplyConfigurationItems", ex);
            }
            // Reached on every path except the Discovery early return, including after an
            // exception.
            return handleApplyConfigurationItemsReturn();
        }

        /// <summary>
        /// Runs on a pool thread, and again through linkAgain after a failure, each time for the
        /// address captured when it was queued.
        /// </summary>
        private void repairConnections(String ipAddress)
        {
            onConsole?.Invoke("SOLNOTEC.SDK.Ratgdo.Platform.repairConnections ipAddress: " + ipAddress + "@@@@@@@@");

            try
            {
                if (isDisposing)
                {
                    return;
                }

                bool success = false;

                // isRepairing is raised under the lock, so onAdd either sees it and skips onEnd or
                // has already finished its own onEnd.
                lock (repairSyncObject)
                {
                    isRepairing = true;
                }

                try
                {
                    success = ratgdoDriver.Link(ipAddress, 3);
                }
                finally
                {
                    // Placed in finally so a throwing Link still clears isRepairing. Clearing the
                    // flag and calling onEnd in one locked block means devices added during the
                    // link get a single onEnd here, and no add can slip in between the two steps
                    // unnoticed.
                    lock (repairSyncObject)
                    {
                        isRepairing = false;

                        if (!isDisposing)
                        {
                            onEnd();
                        }
                    }
                }

                // When a later apply has replaced passedIPAddress, this attempt's outcome is
                // dropped and the newer queued attempt handles the link.
                if (isDisposing || ipAddress != passedIPAddress)
                {
                    return;
                }

                if (success)
                {
                    linkDone();
                }
                else
                {
                    // Clearing IPAddress makes the next apply of this same address count as a
                    // change and queue a fresh attempt.
                    IPAddress = null;

                    // linkAgain receives a callback that repeats this method for the same address.
                    linkAgain(() => repairConnections(ipAddress));
                }
            }
            catch (Exception ex)
            {
                onException("SOLNOTEC.SDK.Ratgdo.Platform.CTOR", ex);
            }
        }

        private void onAdd(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke("SOLNOTEC.SDK.Ratgdo.Platform.onAdd( device.ID: " + device.ID + " via - " + device.Name);
            try
            {
                lock (repairSyncObject)
                {
                    // Checked under the lock, so no extension is created once Dispose has started;
                    // devices for which filterPairedDevice returns true are skipped.
                    if (isDisposing || filterPairedDevice(device))
                    {
                        return;
                    }

                    IPlatformExtension extension = null;

                    // Each driver device type maps to one paired extension: the lock becomes a
                    // switch whose on text is "Locked", and sensors bring their own on and off
                    // texts. Any other type leaves extension null and is ignored.
                    switch (device)
                    {
                        case RatgdoDoor door: extension = new CPLLCSDKPairedEntry(this, door, isControlled: isPartnerControlled()); break;
                        case RatgdoLight light: extension = new CPLLCSDKPairedLight(this, light, isControlled: isPartnerControlled()); break;
                        case RatgdoLock lockDevice: extension = new CPLLCSDKPairedSwitch(this, lockDevice, isControlled: isPartnerControlled(), textOn: "Locked"); break;
                        case RatgdoSensor sensor: extension = new CPLLCSDKPairedBinarySensor(this, sensor, isControlled: isPartnerControlled(), textOn: sensor.TextOn, textOff: sensor.TextOff); break;
                    }

                    if (extension == null)
                    {
                        return;
                    }

                    establishPairedDevice(extension, device, extension.UxCategory);

                    // While a link is in progress, the repair's finally block calls onEnd instead.
                    if (!isRepairing)
                    {
                        onEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                onException("SOLNOTEC.SDK.Ratgdo.Platform.addRatgdo", ex);
            }
        }

        private void onUpdateRatgdo(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke("SOLNOTEC.SDK.Ratgdo.Platform.onUpdate( device.ID: " + device.ID);
            try
            {
                // Wrapped so an exception from onUpdate goes to onException rather than back into
                // the driver's callback.
                onUpdate(device);
            }
            catch (Exception ex)
            {
                onException("SOLNOTEC.SDK.Ratgdo.Platform.onUpdateRatgdo", ex);
            }
        }

        #endregion Private Methods
    }
}
