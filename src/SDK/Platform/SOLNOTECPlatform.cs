/*
 * Provides the base for paired-device extensions that belong to a CPLLCSDKPlatform owner, plus a
 * helper that builds paired objects by type name. The extension takes its creation args and
 * resources from the owner, sends its own console output to the onExtensionConsole event, and
 * reports exceptions only through onExtensionException. A configuration apply marks the extension
 * as applied, and a license change sets isLicensed and calls the matching hook. Dispose stops
 * polling and runs disposeWrapper at most once before the base disposal.
 * PlatformPair.CreatePairedObject resolves a type from a domain suffix and builds it with the
 * owner, device and testing flag.
 */
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using System;
using System.Collections.Generic;
using System.Threading;
using static SOLNOTEC.SDK.Definitions;
using static SOLNOTEC.SDK.Platform.Interfaces;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPlatformExtension : Extension.CPLLCSDKExtensionBase, IPlatformDevice, IPlatformExtension
    {
        /// <summary>
        /// Backing delegate for onExtensionConsole; while nothing subscribes it is null and console
        /// output from the extension is dropped.
        /// </summary>
        private sendString onconsole;

        public event sendString onExtensionConsole
        {
            // Lock-free add: combine the new handler with the current delegate and publish the
            // result with CompareExchange. If another thread swapped the field in between, the
            // returned value differs from comparand and the loop retries with that newer delegate,
            // so a concurrent subscription is not lost.
            add
            {
                var handler = onconsole;
                sendString comparand;

                do
                {
                    comparand = handler;
                    var source = (sendString)Delegate.Combine(comparand, value);
                    handler = Interlocked.CompareExchange(ref onconsole, source, comparand);
                }
                while ((object)handler != comparand);
            }
            // Same retry loop as add, using Delegate.Remove; removing a handler that is not
            // subscribed leaves the delegate unchanged.
            remove
            {
                var handler = onconsole;
                sendString comparand;

                do
                {
                    comparand = handler;
                    var source = (sendString)Delegate.Remove(comparand, value);
                    handler = Interlocked.CompareExchange(ref onconsole, source, comparand);
                }
                while ((object)handler != comparand);
            }
        }
        private sendException onexception;
        /// <summary>
        /// Exceptions passed to onException go only to these subscribers; with none attached they
        /// are discarded.
        /// </summary>
        public event sendException onExtensionException
        {
            add
            {
                var handler = onexception;
                sendException comparand;

                do
                {
                    comparand = handler;
                    var source = (sendException)Delegate.Combine(comparand, value);
                    handler = Interlocked.CompareExchange(ref onexception, source, comparand);
                }
                while ((object)handler != comparand);
            }
            remove
            {
                var handler = onexception;
                sendException comparand;

                do
                {
                    comparand = handler;
                    var source = (sendException)Delegate.Remove(comparand, value);
                    handler = Interlocked.CompareExchange(ref onexception, source, comparand);
                }
                while ((object)handler != comparand);
            }
        }

        /// <summary>
        /// Owner platform given to the constructor; pollingScope also returns it.
        /// </summary>
        private CPLLCSDKPlatform sdkPlatform;
        internal CPLLCSDKPlatform getSdkPlatform() => sdkPlatform;
        internal void setSdkPlatform(CPLLCSDKPlatform value) => sdkPlatform = value;

        private DeviceUxCategory uxCategory;
        public DeviceUxCategory UxCategory { get => uxCategory; set => uxCategory = value; }
        /// <summary>
        /// Set by ApplyConfigurationItems before the base apply runs, so it becomes true even when
        /// that apply reports errors or throws.
        /// </summary>
        private bool applied = false;
        public bool hasApplied => applied;
        internal void setApplied(bool value) => applied = value;

        /// <summary>
        /// Protected, so only derived paired-device types construct it. The owner must be non-null,
        /// because the base call reads its creation args and resources before the try block is
        /// entered.
        /// </summary>
        protected CPLLCSDKPlatformExtension(CPLLCSDKPlatform owner, string id)
            : base(owner.getCreationArgs(), owner.getResources(), id)
        {
            try
            {
                setSdkPlatform(owner);
                // Console output from the base class goes through raiseExtensionConsole, so it
                // reaches whoever subscribes to onExtensionConsole.
                onConsole = raiseExtensionConsole;
                Settings.isExtension = false;
                isLicensed = true;
                isEnabled = true;
            }
            catch (Exception ex)
            {
                onException("SOLNOTEC.SDK.Platform.CPLLCSDKPlatformExtension", ex);
            }
        }

        /// <summary>
        /// Replaces the base handling entirely: the area and exception are only forwarded to
        /// onExtensionException subscribers.
        /// </summary>
        public override void onException(string area, Exception ex)
        {
            onexception?.Invoke(area, ex);
        }

        /// <summary>
        /// The console line is written on every call. Interlocked.Exchange then lets only the first
        /// call past, so stopPolling, disposeWrapper and base.Dispose run once even when calls
        /// overlap. base.Dispose sits outside the try, so it still runs when stopPolling or
        /// disposeWrapper throws.
        /// </summary>
        public override void Dispose()
        {
            onConsole?.Invoke("SOLNOTEC.SDK.Platform.Dispose( owner " + this.ControllerId);
            if (Interlocked.Exchange(ref disposeCount, 1) != 0)
            {
                return;
            }
            try
            {
                stopPolling();
                disposeWrapper?.Invoke();
            }
            catch (Exception ex)
            {
                onException("SOLNOTEC.SDK.Platform.Dispose", ex);
            }
            base.Dispose();
        }

        /// <summary>
        /// Delegates to onUpdate; Link, Trigger and updateDevice below are empty hooks for derived
        /// types.
        /// </summary>
        public virtual void Update()
        {
            onUpdate();
        }

        public virtual void Link()
        {
        }

        public virtual void Trigger(string user)
        {
        }

        public virtual void updateDevice(SOLNOTECBaseDevice device)
        {
        }

        /// <summary>
        /// Sets both the instance flag and the flag on Settings.
        /// </summary>
        public virtual void onDebuggingStateChange(bool state)
        {
            isTesting = state;
            Settings.isTesting = state;
        }

        /// <summary>
        /// Only stops polling; nothing is disposed here.
        /// </summary>
        public virtual void onPlatformDisconnect()
        {
            stopPolling();
        }

        /// <summary>
        /// Reports the owner platform, not this extension, as the polling scope.
        /// </summary>
        public override object pollingScope => getSdkPlatform();

        protected internal Func<bool, IPlatformExtension> remake;
        protected Action disposeWrapper;
        /// <summary>
        /// Stays 0 until the first Dispose swaps in 1; only Dispose reads it.
        /// </summary>
        private int disposeCount;

        protected override ConfigurationItemErrors ApplyConfigurationItems(
            DataDrivenConfigurationController.ApplyConfigurationAction action,
            string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            applied = true;
            return base.ApplyConfigurationItems(action, stepId, values);
        }

        /// <summary>
        /// True calls onIsLicensed and false calls onLicenseExpired; the hook runs on every call,
        /// even when the state has not changed.
        /// </summary>
        public void onLicenseStateChanged(bool state)
        {
            onConsole?.Invoke(String.Format("SOLNOTEC.SDK.Platform.onLicenseStateChanged(state:{0})", state));
            isLicensed = state;
            if (isLicensed)
            {
                onIsLicensed();
            }
            else
            {
                onLicenseExpired();
            }
        }

        private void raiseExtensionConsole(string args)
        {
            onconsole?.Invoke(args);
        }
    }

    /// <summary>
    /// Plain key and object-name pair with settable properties; the static factory below does not
    /// use them.
    /// </summary>
    public class PlatformPair
    {
        public PlatformPair(String key, string objectName)
        {
            Key = key;
            Object = objectName;
        }

        private string key;
        public string Key { get => key; set => key = value; }
        private string objectName;
        public string Object { get => objectName; set => objectName = value; }

        /// <summary>
        /// Builds the paired type by name, "SOLNOTEC.SDK.CPLLCSDK" plus domain, with a constructor
        /// taking owner, device and testing; returns null when no loaded assembly has the type.
        /// </summary>
        public static object CreatePairedObject(string domain, CPLLCSDKPlatform owner, SOLNOTECBaseDevice device, bool testing = false)
        {
            // For example, domain "Light" gives "SOLNOTEC.SDK.CPLLCSDKLight".
            var typename = "SOLNOTEC.SDK.CPLLCSDK" + domain;

            var type = Type.GetType(typename);
            if (type != null)
            {
                // Activator.CreateInstance picks a constructor that matches the runtime types of
                // the three arguments; if none matches, it throws instead of returning null.
                return Activator.CreateInstance(
                    type: type,
                    args: new object[] { owner, device, testing });
            }
            else
            {
                // Type.GetType with a name that has no assembly qualification only searches the
                // calling assembly and mscorlib, so this fallback scans every loaded assembly and
                // takes the first match.
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    type = assembly.GetType(typename);
                    if (type != null)
                        break;
                }

                if (type != null)
                    return Activator.CreateInstance(
                        type: type,
                        args: new object[] { owner, device, testing });
            }


            return null;
        }
    }
}
