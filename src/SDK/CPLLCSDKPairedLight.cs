/*
 * Wraps a light device as a light entity. updateDevice copies on and the level (the device's I)
 * and notifies the host through tookState. On, Off and SetLevel drive the device held since
 * construction, only while isEnabled.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform;
using static SOLNOTEC.SDK.Definitions;

namespace SOLNOTEC.SDK
{
    /// <summary>A light under the platform: on and level, which the host reads and sets.</summary>
    public class CPLLCSDKPairedLight : CPLLCSDKPlatformExtension
    {
        private readonly SOLNOTECLightDevice device;

        public CPLLCSDKPairedLight(CPLLCSDKPlatform owner, SOLNOTECLightDevice device, bool isControlled)
            : base(owner, device.ID)
        {
            this.device = device;
            UxCategory = DeviceUxCategory.Light;
            isTesting = Settings.isTesting = isControlled;
        }

        public bool isOn { get; private set; }

        /// <summary>0 .. 1.</summary>
        public double Level { get; private set; }

        public override void updateDevice(SOLNOTECBaseDevice changed)
        {
            isOn = changed.isOn;
            Level = ((SOLNOTECLightDevice)changed).I;
            tookState(changed);
        }

        public void On()
        {
            if (isEnabled) device.setOn();
        }

        public void Off()
        {
            if (isEnabled) device.setOff();
        }

        public void SetLevel(double value)
        {
            // A disabled entity returns before writing I, so the device's stored level stays
            // untouched.
            if (!isEnabled) return;
            device.I = value;
            device.setI();
        }
    }
}
