using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.Support;
using static SOLNOTEC.SDK.Definitions;
using static SOLNOTEC.SDK.Platform.Interfaces;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// Base of a platform driver: its setup definition, the link retry, the debugging console, and
    /// the paired device kept for each device of the driver.
    /// </summary>
    public class CPLLCSDKPlatform : Extension.CPLLCSDKExtensionBase, ICPLLCOwner
    {
        public const int cRetrySeconds = 30;

        /// <summary>The pause before a failed link is tried again.</summary>
        public int retrySeconds = cRetrySeconds;

        /// <summary>Paired devices by device ID, in the order they came.</summary>
        private readonly OrderedDictionary<string, IPlatformExtension> paired = new OrderedDictionary<string, IPlatformExtension>();

        /// <summary>Guards paired, retry and disposed.</summary>
        private readonly object pairLock = new object();

        private SOLNOTECTimer retry;
        private bool disposed;

        public CPLLCSDKPlatform(DriverControllerCreationArgs args, DriverImplementationResources resources,
            SOLNOTECBaseDevice device, string name, string tag) : base(args, resources, tag)
        {
            Name = name;
        }

        public DriverControllerCreationArgs getCreationArgs() => creationArgs;

        public DriverImplementationResources getResources() => resources;

        public CPLLCIO getDefinition() => io;

        public void setDefinition(CPLLCIO value) => io = value;

        /// <summary>The platform's testing flag: on while the host has debugging on.</summary>
        public bool isPartnerControlled() => Settings.isTesting;

        public void toConsole(string text) => CrestronConsole.PrintLine(text);

        public void onError(string text) => onConsole?.Invoke(Name + " ERROR: " + text);

        /// <summary>The paired devices, for the host, in the order they came.</summary>
        public List<DriverController> PairedDevices
        {
            get { lock (pairLock) return paired.Values.OfType<DriverController>().ToList(); }
        }

        /// <summary>The host's debugging state: the console follows it, and each paired device is told.</summary>
        public void onDebuggingStateChange(bool state)
        {
            isTesting = Settings.isTesting = state;
            handleDebug();
            List<IPlatformExtension> each;
            lock (pairLock) each = paired.Values.ToList();
            foreach (var extension in each)
                extension.onDebuggingStateChange(state);
        }

        /// <summary>The console is on while debugging and off otherwise.</summary>
        protected virtual void handleDebug()
        {
            onConsole = isTesting ? toConsole : null;
            if (io != null)
                io.onConsole = onConsole;
        }

        public ConfigurationItemErrors configurationItemErrors() => io?.Errors ?? new ConfigurationItemErrors();

        public ConfigurationItemErrors handleApplyConfigurationItemsReturn() => configurationItemErrors();

        /// <summary>The address did not link: its field shows the error tied to it, reported once, and the host is told.</summary>
        public void invalidIPAddress()
        {
            var key = io?.setError("IPAddress");
            if (key == null)
                return;
            onError("IPAddress: " + key);
            onUpdate();
        }

        /// <summary>A link ended or a new one starts: no retry is pending and the address shows no error.</summary>
        public void linkDone()
        {
            lock (pairLock)
            {
                retry?.Dispose();
                retry = null;
            }
            if (io != null && io.clearError("IPAddress"))
                onUpdate();
        }

        /// <summary>The link failed: the address shows the error and <paramref name="again"/> runs after the pause.</summary>
        public void linkAgain(Action again)
        {
            invalidIPAddress();
            lock (pairLock)
            {
                retry?.Dispose();
                retry = null;
                if (disposed)
                    return;
                onConsole?.Invoke(Name + ": linking again in " + retrySeconds + " s");
                SOLNOTECTimer mine = null;
                mine = retry = new SOLNOTECTimer(() =>
                {
                    lock (pairLock)
                    {
                        // A replaced or cancelled retry does not run.
                        if (retry != mine)
                            return;
                        retry = null;
                    }
                    mine.Dispose();
                    again();
                }, retrySeconds, false, false);
            }
        }

        /// <summary>A link pass ended: the host reads the paired list again.</summary>
        public void onEnd() => onUpdate();

        public bool filterPairedDevice(SOLNOTECBaseDevice device)
        {
            lock (pairLock) return paired.ContainsKey(device.ID);
        }

        /// <summary>Keeps the paired device for device.ID, wires its console and exceptions, gives it the device's state.</summary>
        public void establishPairedDevice(IPlatformExtension extension, SOLNOTECBaseDevice device, DeviceUxCategory category)
        {
            extension.UxCategory = category;
            extension.onExtensionConsole += text => onConsole?.Invoke(text);
            extension.onExtensionException += onException;
            lock (pairLock)
            {
                if (disposed || paired.ContainsKey(device.ID))
                {
                    extension.Dispose();
                    return;
                }
                paired.Add(device.ID, extension);
            }
            extension.updateDevice(device);
            onUpdate();
        }

        /// <summary>The paired device for device.ID takes its new state.</summary>
        public void onUpdate(SOLNOTECBaseDevice device)
        {
            IPlatformExtension extension;
            lock (pairLock) paired.TryGetValue(device.ID, out extension);
            extension?.updateDevice(device);
        }

        public override void Dispose()
        {
            List<IPlatformExtension> each;
            lock (pairLock)
            {
                disposed = true;
                retry?.Dispose();
                retry = null;
                each = paired.Values.ToList();
                paired.Clear();
            }
            foreach (var extension in each)
                extension.Dispose();
            base.Dispose();
        }
    }
}
