/*
 * The ratgdo board's light as a plain on/off switch. The board creates it from the first light
 * state report and calls update with each reading after that. setOn, setOff and setI only post
 * "on" or "off" to the light's entity through the board's control connection and leave isOn alone,
 * so the state moves only when the stream reports it.
 */
using Crestron.SimplSharp;
using System.Linq;
using SOLNOTEC.Support;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
	public class RatgdoLight : SOLNOTECLightDevice
	{
		#region Fields

		private readonly RatgdoBoard board;

		private RatgdoEntity entity;
		#endregion

		#region Lifecycle (initial creation only)

		internal RatgdoLight(RatgdoBoard board, RatgdoEntity at)
		{
			this.board = board;
			setEntity(at);
			ID = board.Key + ", 2";
			Name = board.Name + " Light";
			Address = board.Address;
			Manufacturer = RatgdoBoard.cManufacturer;
			Model = "bulb";
			Category = SOLNOTECSwitchCat.switched;
			isDimmable = false;
		}

		#endregion

		#region Public interface

		public RatgdoEntity Entity { get { return entity; } }
		internal void setEntity(RatgdoEntity value) { entity = value; }

		public override string ToString() => $"Ratgdo Light [ {ID}, \"{Name}\", {isOn}, available: {(isAvailable ? "True" : "False")} ]";

		/// <summary>On/off from the stream. Returns whether anything was changed.</summary>
		internal bool update(bool state)
		{
			onConsole?.Invoke($"Ratgdo Light \"{Name}\": state={state}");
			// The first report always counts as a change, so the board announces the light's
			// starting state even when it is off.
			bool changed = !isInitialized || state != this.isOn;
			this.isOn = state;
			this.I = state ? 1 : 0;
			this.isInitialized = true;
			return changed;
		}
		public override void setOn()
		{
			onConsole?.Invoke($"Ratgdo Light \"{Name}\": setOn()");
			board.post(this.Entity, "on");
		}
		public override void setOff()
		{
			onConsole?.Invoke($"Ratgdo Light \"{Name}\": setOff()");
			board.post(this.Entity, "off");
		}

		public override void setI()
		{
			onConsole?.Invoke($"Ratgdo Light \"{Name}\": setI({I:c})");
			// Any level above zero switches the light on; for example, 0.3 posts "on" and 0 posts
			// "off".
			if (I > 0) this.setOn();
			else this.setOff();
		}
		#endregion
	}
}
