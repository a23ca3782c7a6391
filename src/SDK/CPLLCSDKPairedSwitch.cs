/*
 * Wraps a relay device as a switch entity. updateDevice sets isOn only when the relay reports
 * closed, so opened, opening, closing and unknown all read as off; tookState then notifies the
 * host. On closes the relay and Off opens it, both only while isEnabled.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform;
using static SOLNOTEC.SDK.Definitions;

namespace SOLNOTEC.SDK
{
    /// <summary>A relay under the platform: on while closed (a lock is locked then), shown as textOn.</summary>
    public class CPLLCSDKPairedSwitch : CPLLCSDKPlatformExtension
    {
        private readonly SOLNOTECRelayDevice device;
        private readonly string textOn;

        public CPLLCSDKPairedSwitch(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool isControlled, string textOn)
            : base(owner, device.ID)
        {
            this.device = device;
            this.textOn = textOn;
            UxCategory = DeviceUxCategory.Switch;
            isTesting = Settings.isTesting = isControlled;
        }

        public bool isOn { get; private set; }

        /// <summary>textOn while on, else Off.</summary>
        public string Text => isOn ? textOn : "Off";

        public override void updateDevice(SOLNOTECBaseDevice changed)
        {
            // For example, a relay in state closing shows Off until a later update reports closed.
            isOn = ((SOLNOTECRelayDevice)changed).state == SOLNOTECMoveState.closed;
            tookState(changed);
        }

        /// <summary>Closes the relay.</summary>
        public void On()
        {
            if (isEnabled) device.setClose();
        }

        public void Off()
        {
            if (isEnabled) device.setOpen();
        }
    }
}
