using System;
using SOLNOTEC.BaseClass;
using static SOLNOTEC.SDK.Definitions;

namespace SOLNOTEC.SDK.Platform
{
    public static class Interfaces
    {
        /// <summary>What the host calls on a paired device.</summary>
        public interface IPlatformDevice : IDisposable
        {
            void onLicenseStateChanged(bool state);
        }

        /// <summary>What the platform calls on a paired device.</summary>
        public interface IPlatformExtension : IDisposable
        {
            DeviceUxCategory UxCategory { get; set; }

            event sendString onExtensionConsole;

            event sendException onExtensionException;

            /// <summary>The device's new state.</summary>
            void updateDevice(SOLNOTECBaseDevice device);

            void onDebuggingStateChange(bool state);
        }
    }
}
