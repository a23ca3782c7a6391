/*
 * Mirrors a driver device's on/off reading as a binary-sensor entity. The platform passes each
 * changed device to updateDevice, which copies isOn, and tookState then takes the name and
 * availability and notifies the host. Text picks one of the two words given at construction.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform;
using static SOLNOTEC.SDK.Definitions;

namespace SOLNOTEC.SDK
{
    /// <summary>A sensor under the platform: the host reads textOn or textOff.</summary>
    public class CPLLCSDKPairedBinarySensor : CPLLCSDKPlatformExtension
    {
        private readonly string textOn;
        private readonly string textOff;

        public CPLLCSDKPairedBinarySensor(CPLLCSDKPlatform owner, SOLNOTECBaseDevice device, bool isControlled, string textOn, string textOff)
            : base(owner, device.ID)
        {
            this.textOn = textOn;
            this.textOff = textOff;
            UxCategory = DeviceUxCategory.BinarySensor;
            isTesting = Settings.isTesting = isControlled;
        }

        public bool isOn { get; private set; }

        /// <summary>
        /// Before the first update isOn is false, so textOff is shown.
        /// </summary>
        public string Text => isOn ? textOn : textOff;

        public override void updateDevice(SOLNOTECBaseDevice changed)
        {
            isOn = changed.isOn;
            tookState(changed);
        }
    }
}
