using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// The device behind a list of buttons: the buttons it offers, and the one chosen last.
    /// </summary>
    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        /// <summary>How the list is shown.</summary>
        public SOLNOTECCoverCat coverType { get; set; }

        /// <summary>The buttons' names, in order.</summary>
        public List<string> Items { get; } = new List<string>( );

        /// <summary>The button chosen last; empty before any.</summary>
        public string Button { get; private set; } = string.Empty;

        /// <summary>One of <see cref="Items"/> was pressed.</summary>
        public virtual void setButton(string button)
        {
            onConsole?.Invoke( $"{Name}: setButton({button})" );
            Button = button;
        }
    }
}
