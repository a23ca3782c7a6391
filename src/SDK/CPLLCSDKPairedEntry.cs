/*
 * Wraps a cover device as a garage-door entity. updateDevice copies the state, position and
 * obstruction flag from the device the platform passes in, then tookState notifies the host. Open,
 * Close, Stop and SetPosition go to the device held since construction, and each acts only while
 * isEnabled.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform;
using static SOLNOTEC.SDK.Definitions;

namespace SOLNOTEC.SDK
{
    /// <summary>A door, gate or shade under the platform: the host reads where it is and moves it.</summary>
    public class CPLLCSDKPairedEntry : CPLLCSDKPlatformExtension
    {
        private readonly SOLNOTECCoverDevice device;

        public CPLLCSDKPairedEntry(CPLLCSDKPlatform owner, SOLNOTECCoverDevice device, bool isControlled = false)
            : base(owner, device.ID)
        {
            this.device = device;
            UxCategory = DeviceUxCategory.GarageDoor;
            // isControlled sets both the entity's testing flag and its Settings flag; here it
            // defaults to false, unlike the other paired kinds.
            isTesting = Settings.isTesting = isControlled;
        }

        public SOLNOTECMoveState State { get; private set; }

        /// <summary>0 closed .. 1 open.</summary>
        public double Position { get; private set; }

        /// <summary>Blocked while the door's path is obstructed.</summary>
        public SOLNOTECEntryError EntryError { get; private set; }

        public override void updateDevice(SOLNOTECBaseDevice changed)
        {
            // The cast throws InvalidCastException if a device that is not a cover arrives under
            // this ID.
            var cover = (SOLNOTECCoverDevice)changed;
            State = cover.state;
            Position = cover.position;
            EntryError = cover.entryError;
            tookState(changed);
        }

        public void Open()
        {
            if (isEnabled) device.setOpen();
        }

        public void Close()
        {
            if (isEnabled) device.setClose();
        }

        public void Stop()
        {
            if (isEnabled) device.setStop();
        }

        public void SetPosition(double value)
        {
            if (isEnabled) device.setPosition(value);
        }
    }
}
