using System;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// A list of buttons, one for each item of a list-buttons device; a press reaches the device.
    /// </summary>
    public class CPLLCSDKDeviceButtonList
    {
        protected const string sButtonList    = "{0}: button list {1} of up to {2} buttons";
        protected const string sInterlockMode = "interlock mode of ";
        protected const string sModeSet       = " set to ";

        public Action<string> onConsole;

        private readonly ICPLLCOwner owner;
        private readonly SOLNOTECListButtonsDevice listDevice;

        protected CPLLCSDKExtensionUIButtonList _list;

        /// <param name="owner">The device that manages this device</param>
        /// <param name="device">The list-buttons device the presses reach</param>
        /// <param name="item">Unique identifier for this device</param>
        /// <param name="number">The maximum number of button list items to support</param>
        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
        {
            this.owner = owner;
            listDevice = device;
            _list = newList( item, number );
            _list.setButtons( device.Items.Take( number ) );
        }

        protected ICPLLCOwner entity( ) => owner;

        protected SOLNOTECListButtonsDevice device( ) => listDevice;

        /// <summary>What a press calls: the device takes the pressed button.</summary>
        protected Action<string> callback( ) => button => listDevice.setButton( button );

        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke( string.Format( sButtonList, entity( ).Name, item, number ) );
            return new CPLLCSDKExtensionUIButtonList( callback( ), item, number );
        }

        /// <summary>The user pressed <paramref name="button"/>.</summary>
        public void press(string button) => _list.press( button );
    }
}
