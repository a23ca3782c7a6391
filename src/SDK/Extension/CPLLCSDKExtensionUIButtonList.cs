using System;
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// The buttons of a list as the user sees them; a press of one of them is passed to the callback.
    /// </summary>
    public class CPLLCSDKExtensionUIButtonList
    {
        private readonly Action<string> callback;
        private readonly int number;

        protected readonly List<string> buttons = new List<string>( );

        public CPLLCSDKExtensionUIButtonList(Action<string> callback, string item, int number)
        {
            this.callback = callback;
            this.number = number;
        }

        /// <summary>Names the buttons, at most as many as the list supports.</summary>
        public void setButtons(IEnumerable<string> names)
        {
            buttons.Clear( );
            buttons.AddRange( names.Take( number ) );
        }

        public virtual void press(string button)
        {
            if (buttons.Contains( button ))
            {
                callback?.Invoke( button );
            }
        }
    }

    /// <summary>
    /// A list of mutually exclusive buttons: one of them is current at a time.
    /// </summary>
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIListInterlock(Action<string> callback, SOLNOTECCoverCat coverType, int level, string item, int number)
            : base( callback, item, number )
        { }

        /// <summary>The current button; empty before any.</summary>
        public string Current { get; private set; } = string.Empty;

        /// <summary>Makes <paramref name="mode"/> current, without a press.</summary>
        public void setMode(string mode)
        {
            if (buttons.Contains( mode ))
            {
                Current = mode;
            }
        }

        public override void press(string button)
        {
            setMode( button );
            base.press( button );
        }
    }
}
