/*
 * The ratgdo board's lock as a relay. update turns the board's unlocked reading into isOn and a
 * move state, and setOpen and setClose post "unlock" and "lock" to its entity through the board.
 * Neither command changes the state here; it waits for the next stream report.
 */
using Crestron.SimplSharp;
using SOLNOTEC.Support;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
	public class RatgdoLock : SOLNOTECRelayDevice
	{
		#region Fields

		private readonly RatgdoBoard board;

		private RatgdoEntity entity;

		#endregion

		#region Lifecycle (initial creation only)

		internal RatgdoLock(RatgdoBoard board, RatgdoEntity at)
		{
			this.board = board;
			setEntity(at);
			ID = board.Key + ", 3";
			Name = board.Name + " Lock";
			Address = board.Address;
			Manufacturer = RatgdoBoard.cManufacturer;
			Model = "lock";
			hasTransition = false;
		}

		#endregion

		#region Public interface

		public RatgdoEntity Entity { get { return entity; } }
		internal void setEntity(RatgdoEntity value) { entity = value; }

		public override string ToString() => $"Ratgdo Lock [ {ID}, \"{Name}\", {isOn}, available: {(isAvailable ? "True" : "False")} ]";

		/// <summary>On means unlocked; closed is locked.
		/// Returns whether anything was changed.</summary>
		internal bool update(bool unlocked)
		{
			onConsole?.Invoke($"Ratgdo Lock \"{Name}\": unlocked={unlocked}");
			// The first report always counts as a change, so the lock's starting state reaches the
			// host.
			bool changed = !isInitialized || unlocked != this.isOn;
			this.isOn = unlocked;
			// Only the opened and closed states are ever set here, never opening or closing.
			this.state = unlocked ? SOLNOTECMoveState.opened : SOLNOTECMoveState.closed;
			this.isInitialized = true;
			return changed;
		}
		public override void setClose()
		{
			onConsole?.Invoke($"Ratgdo Lock \"{Name}\": setClose()");
			board.post(this.Entity, "lock");
		}
		public override void setOpen()
		{
			onConsole?.Invoke($"Ratgdo Lock \"{Name}\": setOpen()");
			board.post(this.Entity, "unlock");
		}

		#endregion
	}
}
