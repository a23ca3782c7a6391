using Crestron.SimplSharp;
using System;
using System.Linq;
using SOLNOTEC.Support;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
	/// <summary>
	/// The ratgdo's garage door, which posts its commands through the board that owns
	/// the connection and the stream.
	/// </summary>
	public class RatgdoDoor : SOLNOTECCoverDevice
	{
		#region Fields

		private readonly RatgdoBoard board;

		private RatgdoEntity entity;

		#endregion

		#region Lifecycle (initial creation only)

		internal RatgdoDoor(RatgdoBoard board, RatgdoEntity at)
		{
			this.board = board;
			setEntity(at);

			// The suffix 1, 2 or 3 tells the door, light and lock apart under the same board key.
			ID = board.Key + ", 1";
			Name = board.Name;
			Address = board.Address;
			Manufacturer = RatgdoBoard.cManufacturer;
			Model = "house";
			Category = SOLNOTECCoverCat.garagedoor;
			hasStop = true;
			hasTransition = true;
		}

		#endregion

		#region Public interface

		public RatgdoEntity Entity { get { return entity; } }
		internal void setEntity(RatgdoEntity value) { entity = value; }

		public override string ToString() => $"Ratgdo Door [ {ID}, \"{Name}\" {state}, {position}, {entryError}, available: {(isAvailable ? "True" : "False")} ]";

		/// <summary>
		/// One report for the door: the operation (opening, closing) wins over the state
		/// (open, closed); the position is the one reported, or else derived from the state.
		/// Returns whether anything was changed.
		/// </summary>
		internal bool update(string state, string operation, double? reported)
		{
			onConsole?.Invoke($"Ratgdo Door \"{Name}\": aState='{state}' aOperation='{operation}' aPosition={reported:c}");
			SOLNOTECMoveState next = SOLNOTECMoveState.unknown;

			// The operation wins, so a door reporting OPEN while CLOSING is closing.
			switch ((operation ?? string.Empty).ToUpperInvariant())
			{
			case "OPENING": next = SOLNOTECMoveState.opening; break;
			case "CLOSING": next = SOLNOTECMoveState.closing; break;
			default:
				switch ((state ?? string.Empty).ToUpperInvariant())
				{
				case "OPEN": next = SOLNOTECMoveState.opened; break;
				case "CLOSED": next = SOLNOTECMoveState.closed; break;
				}
				break;
			}

			// A reported position is clamped to 0..1, so 1.3 becomes 1. Without one, open gives 1,
			// closed gives 0, and moving or unknown keeps the last position.
			double derived = reported.HasValue
				? Math.Max(0, Math.Min(1, reported.Value))
				: (next == SOLNOTECMoveState.opened ? 1.0 : next == SOLNOTECMoveState.closed ? 0.0 : this.position);

			// The first report always counts as a change. After that, position moves under 0.01
			// are ignored, e.g. 0.504 to 0.51.
			bool changed = !isInitialized || next != this.state || Math.Abs(derived - this.position) >= 0.01;
			this.state = next;
			this.position = derived;
			// isOn stands for closed, and a door that is closing already counts as closed.
			this.isOn = (next == SOLNOTECMoveState.closed || next == SOLNOTECMoveState.closing);
			this.isInitialized = true;
			return changed;
		}

		/// <summary>The obstruction sensor's reading, as the door's entry error. Returns whether it changed.</summary>
		internal bool setBlocked(bool blocked)
		{
			onConsole?.Invoke($"Ratgdo Door \"{Name}\": blocked={blocked}");
			SOLNOTECEntryError next = blocked ? SOLNOTECEntryError.blocked : SOLNOTECEntryError.valid;
			bool changed = next != entryError;
			this.entryError = next;
			return changed;
		}

		public override void setOpen()
		{
			onConsole?.Invoke($"Ratgdo Door \"{Name}\": setOpen()");
			board.post(this.Entity, "open");
		}
		public override void setClose()
		{
			onConsole?.Invoke($"Ratgdo Door \"{Name}\": setClose()");
			board.post(this.Entity, "close");
		}
		public override void setStop()
		{
			onConsole?.Invoke($"Ratgdo Door \"{Name}\": setStop()");
			board.post(this.Entity, "stop");
		}

		/// <summary>0..1: open at half and above, closed below.</summary>
		public override void setPosition(double value)
		{
			onConsole?.Invoke($"Ratgdo Door \"{Name}\": setPosition({value:c})");
			// Exactly 0.5 opens. This sends only an open or close command, never a position.
			if (value >= 0.5) this.setOpen();
			else this.setClose();
		}
		#endregion
	}
}
