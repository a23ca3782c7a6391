using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// Interlocked button list device - mutually exclusive buttons
    /// </summary>
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="owner">The device that manages this device</param>
        /// <param name="device">The concrete SOLNOTECListButtonsDevice instance providing device functions</param>
        /// <param name="item">Unique identifier for this device (required)</param>
        /// <param name="number">The maximum number of button list items to support</param>
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number)
        { }

        /// <summary>
        /// Create the concrete object
        /// </summary>
        /// <param name="item">The item</param>
        /// <param name="number">The number of list buttons that may be supported</param>
        /// <returns>Concrete UI list object</returns>
        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke(string.Format(sButtonList, entity().Name, item, number));
            // Each call builds a fresh interlock list from the current callback and cover type,
            // sized to the requested number of items. The value 100 is passed through unchanged.
            return new CPLLCSDKExtensionUIListInterlock(callback(), device().coverType, 100, item, number);
        }

        /// <summary>
        /// Get the current choice value of the interlocked button list device
        /// </summary>
        public string Current => (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;

        /// <summary>
        /// Set the interlock mode
        /// </summary>
        public void setMode(string mode)
        {
            // The mode change is always logged, even when the mode cannot be applied. If _list is
            // not an interlock list, setMode does nothing and gives no error.
            onConsole?.Invoke(sInterlockMode + entity().Name + sModeSet + mode);
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
