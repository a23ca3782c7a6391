using System;

namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECMoveState { unknown, opening, closing, opened, closed }

    public enum SOLNOTECEntryError { valid, blocked }

    public enum SOLNOTECCoverCat { garagedoor }

    public enum SOLNOTECSwitchCat { switched }

    /// <summary>
    /// One device as the driver shows it: its identity, and whether it is reachable and on.
    /// </summary>
    public class SOLNOTECBaseDevice
    {
        public Action<string>             onConsole;
        public Action<string, Exception>  onException;

        public string ID { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string URL { get; set; }

        public bool isAvailable { get; set; }
        public bool isInitialized { get; set; }
        public bool isOn { get; set; }
    }

    /// <summary>A door, gate or shade: it moves between closed (0) and open (1).</summary>
    public abstract class SOLNOTECCoverDevice : SOLNOTECBaseDevice
    {
        public SOLNOTECCoverCat Category { get; set; }
        public bool hasStop { get; set; }
        public bool hasTransition { get; set; }
        public SOLNOTECMoveState state { get; set; }
        public double position { get; set; }
        public SOLNOTECEntryError entryError { get; set; }

        public abstract void setOpen( );
        public abstract void setClose( );
        public abstract void setStop( );
        public abstract void setPosition(double value);
    }

    /// <summary>A light; its level <see cref="I"/> runs from 0 to 1.</summary>
    public abstract class SOLNOTECLightDevice : SOLNOTECBaseDevice
    {
        public SOLNOTECSwitchCat Category { get; set; }
        public bool isDimmable { get; set; }
        public double I { get; set; }

        public abstract void setOn( );
        public abstract void setOff( );
        /// <summary>Goes to the level set in <see cref="I"/>.</summary>
        public abstract void setI( );
    }

    /// <summary>A relay: opened or closed.</summary>
    public abstract class SOLNOTECRelayDevice : SOLNOTECBaseDevice
    {
        public bool hasTransition { get; set; }
        public SOLNOTECMoveState state { get; set; }

        public abstract void setOpen( );
        public abstract void setClose( );
    }
}
