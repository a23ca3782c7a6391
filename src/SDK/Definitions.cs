using System;

namespace SOLNOTEC.SDK
{
    /// <summary>The driver's delegates and categories.</summary>
    public static class Definitions
    {
        public delegate void sendString(string text);

        public delegate void sendException(string area, Exception ex);

        /// <summary>How the host shows a paired device.</summary>
        public enum DeviceUxCategory { GarageDoor, Light, Switch, BinarySensor }
    }
}
