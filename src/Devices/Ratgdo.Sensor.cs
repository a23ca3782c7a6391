using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
	public class RatgdoSensor : SOLNOTECBaseDevice
	{
		#region Fields

		private RatgdoEntity entity;

		/// <summary>"button" or "sensor": which words the reading is shown with.</summary>
		private readonly string kind;

		#endregion

		#region Lifecycle (initial creation only)

		internal RatgdoSensor(RatgdoBoard board, RatgdoEntity at, string key, string suffix, string model, string kind)
		{
			setEntity(at);
			this.kind = kind;
			ID = board.Key + ", " + key;
			Name = board.Name + suffix;
			Address = board.Address;
			Manufacturer = RatgdoBoard.cManufacturer;
			Model = model;
		}

		#endregion

		#region Public interface

		public RatgdoEntity Entity { get { return entity; } }
		internal void setEntity(RatgdoEntity value) { entity = value; }

		/// <summary>The words the reading is shown with: a button is pressed or released, a sensor detects or is clear.</summary>
		public string TextOn => kind == "button" ? "Pressed" : "Detected";
		public string TextOff => kind == "button" ? "Released" : "Clear";

		public override string ToString() => $"Ratgdo Sensor [ {ID}, \"{Name}\", {isOn}, available: {(isAvailable ? "True" : "False")} ]";

		/// <summary>On/off from the stream. Returns whether anything was changed.</summary>
		internal bool update(bool on)
		{
			onConsole?.Invoke($"Ratgdo Sensor \"{Name}\": state={on}");
			// The first report always counts as a change.
			bool changed = !isInitialized || on != this.isOn;
			this.isOn = on;
			this.isInitialized = true;
			return changed;
		}
		#endregion
	}
}
