using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
	/// <summary>
	/// One ratgdo board, reached by its address: it keeps one connection for the
	/// <c>/events</c> stream and one for short command posts, names itself from the
	/// stream, and builds its door, light, lock and sensors from the states reported.
	/// </summary>
	public class RatgdoBoard : IDisposable
	{
		#region Constants

		public const string cManufacturer = "ratgdo";
		public const string cEvents = "events";

		public const int cTimeout = 5;

		/// <summary>Silence after which the events stream is wound down.</summary>
		public const int cIdleSeconds = 45;

		/// <summary>Quiet time after the last state report past which an identified board with a door counts as settled.</summary>
		public const int cSettleMs = 500;

		/// <summary>Longest the settle wait is held.</summary>
		public const int cSettleMaxMs = 5_000;

		public const int cReopenMax = 60;

		#endregion

		#region Fields

		public Action<string> onConsole;
		public Action<string, Exception> onException;
		#region Delegates

		/// <summary>Called once the board is named; returning <c>false</c> marks it a duplicate.</summary>
		internal Func<RatgdoBoard, bool> onIdentify;
		internal Action<SOLNOTECBaseDevice> onDeviceAdded;
		internal Action<SOLNOTECBaseDevice> onDeviceChanged;
		internal Action<RatgdoBoard> onOffline;

		#endregion

		/// <summary>The <c>Name</c> the configuration gave it, if it gave one.</summary>
		private readonly string configuredName;

		/// <summary>Posts to the ratgdo; replaced by a re-point, only touched under <see cref="postLock"/>.</summary>
		private SOLNOTECHttp controlHttp;

		/// <summary>The <c>/events</c> stream.</summary>
		private SOLNOTECHttp streamHttp;

		private SOLNOTECTimer reopenTimer;

		/// <summary>Stream attempts that have failed since the last one that opened.</summary>
		private int reopenCount;

		/// <summary>One stream attempt in flight.</summary>
		private int opening;

		/// <summary>Ticks of the last word from the board.</summary>
		private int lastHeard;

		/// <summary>The last obstruction reading, handed to a door created after it.</summary>
		private bool obstructed;

		/// <summary>Set finally; every loop and every guard reads it.</summary>
		private volatile bool disposed;

		#region Identity

		private string address;			// host name or dotted quad
		private bool identified;		// named
		private bool duplicate;			// named, and another board already holds it
		private bool answered;			// the board answered the last stream attempt
		private bool online;			// reachable now

		#endregion

		#region Values

		#region Devices, owned and keyed by their entity

		private RatgdoDoor door;
		private RatgdoLight light;
		private RatgdoLock garageLock;

		/// <summary>The sensors, keyed by their entity.</summary>
		private readonly List<RatgdoSensor> sensors = new List<RatgdoSensor>();

		#endregion

		#endregion

		/// <summary>Guards the device set.</summary>
		private readonly object deviceLock = new object();

		/// <summary>Guards the one control client: the post, and the re-point that replaces it.</summary>
		private readonly object postLock = new object();

		/// <summary>Pulsed on a verdict that makes waiting pointless.</summary>
		private readonly ManualResetEvent settled = new ManualResetEvent(false);

		private string name = string.Empty;
		private string key = string.Empty;
		private string firmware = string.Empty;

		#endregion

		#region Construction (initial creation only)

		/// <summary>Internal: created by <see cref="SOLNOTECRatgdo"/>.</summary>
		internal RatgdoBoard(string address, string name, Action<string> console, Action<string, Exception> exception)
		{
			setAddress(address);
			configuredName = (name ?? string.Empty).Trim();
			onConsole = console;
			onException = exception;
			controlHttp = control(address);
		}

		#endregion

		#region Public interface

		public string Address { get { return address; } }
		private void setAddress(string value) { address = value; }

		/// <summary>The board's name: the configuration's <c>Name</c> or the one the board reports.</summary>
		public string Name { get { return name; } }
		private void setName(string value) { name = value; }

		/// <summary>The name's <see cref="RatgdoEntity.key"/>: the board's stable identity.</summary>
		public string Key { get { return key; } }
		private void setKey(string value) { key = value; }

		/// <summary>The firmware version, as the product reports it.</summary>
		public string Firmware { get { return firmware; } }
		private void setFirmware(string value) { firmware = value; }

		/// <summary>Named, and not a duplicate.</summary>
		public bool isIdentified { get { return identified; } }
		private void setIdentified(bool value) { identified = value; }

		/// <summary>A board of a name another already holds.</summary>
		public bool isDuplicate { get { return duplicate; } }
		private void setDuplicate(bool value) { duplicate = value; }

		/// <summary>The board answered the last stream attempt.</summary>
		public bool isAnswered { get { return answered; } }
		private void setAnswered(bool value) { answered = value; }

		/// <summary>Whether the board is reachable, driven by the stream.</summary>
		public bool isOnline { get { return online; } }
		private void setOnline(bool value) { online = value; }

		/// <summary>Whether the events stream is open.</summary>
		public bool isStreaming { get { return streamHttp?.isStreaming ?? false; } }
		/// <summary>The garage door, or <c>null</c> until the ratgdo reports one.</summary>
		public RatgdoDoor Door { get { return door; } }
		private void setDoor(RatgdoDoor value) { door = value; }

		/// <summary>The light, or <c>null</c> until the ratgdo reports one.</summary>
		public RatgdoLight Light { get { return light; } }
		private void setLight(RatgdoLight value) { light = value; }

		/// <summary>The lock, or <c>null</c> until the ratgdo reports one.</summary>
		public RatgdoLock Lock { get { return garageLock; } }
		private void setLock(RatgdoLock value) { garageLock = value; }

		/// <summary>A copy of the sensors, safe to walk while the stream carries on.</summary>
		public List<RatgdoSensor> Sensors { get { lock (deviceLock) return sensors.ToList(); } }

		/// <summary>Every device this board exposes: the door, the light, the lock and the sensors, whichever the ratgdo has reported.</summary>
		public List<SOLNOTECBaseDevice> Devices
		{
			get
			{
				List<SOLNOTECBaseDevice> output = new List<SOLNOTECBaseDevice>();
				lock (deviceLock)
				{
					if (Door != null) output.Add(Door);
					if (Light != null) output.Add(Light);
					if (Lock != null) output.Add(Lock);
					output.AddRange(sensors);
				}
				return output;
			}
		}

		public override string ToString() => $"Ratgdo {Address} \"{Name}\" fw{Firmware} " + (isOnline ? "online" : "offline");

		public void Dispose()
		{
			onConsole?.Invoke($"ratgdo {Address}: Board.Dispose()");
			// Setting disposed before closing the connections lets stream callbacks and timers
			// that are still running see it and stop.
			disposed = true;
			// Releases a bringUp that is still waiting.
			settled.Set();
			reopenTimer?.Dispose(); reopenTimer = null;
			// Each field is read into a local and cleared before the client is disposed, so other
			// threads never pick up a disposed client from the field.
			SOLNOTECHttp stream = streamHttp; streamHttp = null; stream?.Dispose();
			// Under postLock, so that a post in progress finishes before its client is disposed.
			lock (postLock) { SOLNOTECHttp control = controlHttp; controlHttp = null; control?.Dispose(); }
		}

		/// <summary>Replace the console the board, its connections and every device it owns write to.</summary>
		public void setConsole(Action<string> console)
		{
			if (console != null) console($"ratgdo {Address}: Board.setConsole(new)");
			onConsole = console;
			SOLNOTECHttp control = controlHttp, stream = streamHttp;
			if (control != null) control.onConsole = console;
			if (stream != null) stream.onConsole = console;
			foreach (SOLNOTECBaseDevice device in Devices) device.onConsole = console;
		}

		/// <summary>A client linked to the ratgdo at <paramref name="target"/>.</summary>
		private SOLNOTECHttp control(string target)
		{
			SOLNOTECHttp fresh = new SOLNOTECHttp(false, true) { onConsole = onConsole, onException = onException };
			fresh.Link(Uri.UriSchemeHttp + "://" + target + "/", cTimeout, RatgdoBoard.cManufacturer);
			return fresh;
		}

		#endregion

		#region Transport

		/// <summary>Open the stream and wait until the board is settled, found a duplicate, disposed, or the wait runs out.</summary>
		internal bool bringUp()
		{
			onConsole?.Invoke($"ratgdo {Address}: bringing board up");
			if (!openStream()) return false;
			// Environment.TickCount wraps, but differences of ints still measure elapsed time
			// correctly across the wrap.
			int started = Environment.TickCount;
			while (!disposed && !isDuplicate)
			{
				int now = Environment.TickCount;
				if (now - started >= cSettleMaxMs) break;
				// A door alone is enough to settle: the light, lock and sensors may still be
				// arriving. Settling needs cSettleMs of quiet since the last state report.
				if (isIdentified && Door != null && now - lastHeard >= cSettleMs) break;
				// Polling every 50ms lets the quiet-time test above run while the event can still
				// cut the wait short.
				if (settled.WaitOne(50)) break;
			}
			// This is true once the stream opened, whether or not the board settled, or turned out
			// a duplicate, within cSettleMaxMs.
			return true;
		}

		/// <summary>Open the events stream on a fresh client; one attempt at a time. A failed attempt
		/// of an identified board takes it offline and schedules the next one.</summary>
		private bool openStream()
		{
			onConsole?.Invoke($"ratgdo {Address}: opening event stream");
			// Only one attempt may run at a time. A second caller returns false at once, before
			// anything else runs, so it never schedules a reopen of its own.
			if (Interlocked.CompareExchange(ref opening, 1, 0) != 0) return false;
			try
			{
				// This is cleared first, so a caller reading isAnswered during the attempt never
				// sees the last attempt's answer.
				setAnswered(false);
				if (disposed) return false;
				reopenTimer?.Dispose(); reopenTimer = null;
				streamHttp?.Dispose();
				SOLNOTECHttp stream = control(Address);
				streamHttp = stream;
				// The settle wait in bringUp measures from here until the first state report moves
				// it.
				lastHeard = Environment.TickCount;
				// This blocks until the stream opens or fails, so disposal may have happened
				// meanwhile. That is why disposed is checked again below.
				bool opened = stream.openStream(cEvents, onStreamEvent, onStreamEnded, cIdleSeconds, null);
				// The board counts as having answered if it replied at all, even with an HTTP
				// error.
				setAnswered(opened || stream.Answered);
				if (disposed)
				{
					streamHttp = null;
					stream.Dispose();
					return false;
				}
				if (opened)
				{
					// A stream that opens restarts the back-off at 5s.
					reopenCount = 0;
					return true;
				}
				onConsole?.Invoke($"ratgdo {Address}: event stream not opened: " + (stream.Answered ? string.Format("HTTP {0}", stream.Status) : "no answer (" + stream.NoAnswerReason + ")"));
			}
			catch (Exception ex)
			{
				onException?.Invoke($"ratgdo {Address}: opening event stream", ex);
			}
			finally
			{
				Interlocked.Exchange(ref opening, 0);
			}
			// An unidentified board only reports the failure. Nothing goes offline and no retry is
			// armed, so retrying is left to whoever called.
			if (isIdentified)
			{
				goOffline();
				scheduleReopen();
			}
			return false;
		}

		/// <summary>Arm the next stream attempt: 5s doubling per failure, up to <see cref="cReopenMax"/>.</summary>
		private void scheduleReopen()
		{
			reopenCount++;
			// Back-off doubles from 5s and is capped: failures 1 to 4 give 5, 10, 20 and 40s. The
			// exponent stops at 4, so from the fifth failure on it would be 80s, which the cap
			// holds to cReopenMax, 60s.
			int delay = (int)Math.Min(cReopenMax, 5d * Math.Pow(2d, Math.Min(4, reopenCount - 1)));
			onConsole?.Invoke(string.Format("ratgdo {0}: reopening the event stream in {1}s", Address, delay));
			if (disposed) return;
			reopenTimer?.Dispose();
			reopenTimer = new SOLNOTECTimer(onReopenTimer, delay, false, false);
		}

		private void onReopenTimer()
		{
			onConsole?.Invoke($"ratgdo {Address}: reopen timer");
			if (disposed) return;
			reopenTimer?.Dispose(); reopenTimer = null;
			if (!isStreaming) openStream();
		}

		/// <summary>The stream has ended: an identified board goes offline and the stream is retried.</summary>
		private void onStreamEnded(string why)
		{
			onConsole?.Invoke($"ratgdo {Address}: stream closed: {why}");
			if (disposed || !isIdentified) return;
			// A reopen may already have opened a fresh stream, so an old stream ending must not
			// take the board offline.
			if (isStreaming) return;
			goOffline();
			scheduleReopen();
		}

		/// <summary>The board is now reached at <paramref name="to"/>: replace the control client, move the devices over, and reopen the stream.</summary>
		internal void repoint(string to)
		{
			onConsole?.Invoke($"ratgdo {Address}: re-pointed to {to}");
			if (disposed) return;
			try
			{
				lock (postLock)
				{
					// The client is swapped under postLock so that a post in progress finishes on
					// the old client before that client is disposed.
					SOLNOTECHttp old = controlHttp; setAddress(to); controlHttp = control(to);
					old?.Dispose();
				}

				foreach (SOLNOTECBaseDevice device in Devices)
					device.Address = to;

				openStream();
			}
			catch (Exception ex)
			{
				onException?.Invoke($"ratgdo {Address}: re-point handling", ex);
			}
		}
		#endregion

		#region Identity, and the devices owned

		/// <summary>Mark the board and every device it owns unavailable.</summary>
		private void goOffline()
		{
			onConsole?.Invoke($"ratgdo {Address}: sequence complete: available={isOnline}");
			// This makes repeated failures report the board offline only once.
			if (!isOnline) return;

			setOnline(false);

			foreach (SOLNOTECBaseDevice device in Devices)
			{
				device.isAvailable = false;
				onDeviceChanged?.Invoke(device);
			}
			// onOffline fires only on the change from online to offline.
			onOffline?.Invoke(this);
		}

		/// <summary>Mark the board and every device it owns available again.</summary>
		private void goOnline()
		{
			// onDeviceChanged fires only for devices that were unavailable.
			if (isOnline) return;

			onConsole?.Invoke($"ratgdo {Address}: board is available: resurrecting");
			setOnline(true);

			foreach (SOLNOTECBaseDevice device in Devices)
			{
				if (device.isAvailable) continue;

				device.isAvailable = true;
				onDeviceChanged?.Invoke(device);
			}
		}

		/// <summary>One event off the stream: a ping names the board, a state report updates its devices.</summary>
		private void onStreamEvent(string kind, string data, string id)
		{
			// Log events are dropped before the console write, so they never flood it.
			if (kind == "log") return;
			onConsole?.Invoke($"ratgdo {Address}: event {kind} \"{data}\"");
			try
			{
				// A duplicate ignores everything the stream sends after it is found.
				if (disposed || isDuplicate) return;

				JObject json = null;
				if (!string.IsNullOrWhiteSpace(data) && data.TrimStart().StartsWith("{"))
					json = JObject.Parse(data);

				if (kind == "ping")
				{
					// The ping's title names the board only while it is unnamed. A ping arriving
					// before the first state report therefore wins over the configured name.
					if (!isIdentified && json != null && readString(json, "title") != string.Empty)
						identify(readString(json, "title"));
					if (isIdentified) goOnline();
					return;
				}

				if (kind != "state" || json == null) return;

				// Without a ping title, the configured name identifies the board on its first
				// state report. With neither, state reports are ignored.
				if (!isIdentified && !isDuplicate && configuredName != string.Empty)
					identify(configuredName);
				if (!isIdentified) return;

				goOnline();
				// lastHeard is stamped before and after applying the state, so slow device
				// callbacks do not count as quiet time for bringUp.
				lastHeard = Environment.TickCount;
				applyState(json);
				lastHeard = Environment.TickCount;
			}
			catch (Exception ex)
			{
				onException?.Invoke($"ratgdo {Address}: event handling", ex);
			}
		}

		/// <summary>Name the board; a name <see cref="onIdentify"/> refuses marks it a duplicate.</summary>
		private void identify(string boardName)
		{
			onConsole?.Invoke($"ratgdo {Address}: identified as \"{boardName}\"");
			setName(boardName.Trim());
			setKey(RatgdoEntity.key(Name));
			if (onIdentify == null || onIdentify(this))
			{
				setIdentified(true);
				return;
			}
			setDuplicate(true);
			settled.Set();
		}

		/// <summary>One state report: find or create the device for its entity and update it.</summary>
		private void applyState(JObject json)
		{
			// name_id is preferred, and id is used only when name_id is missing or null.
			RatgdoEntity entity = RatgdoEntity.parse(readString(json, "name_id") != string.Empty ? readString(json, "name_id") : readString(json, "id"));
			if (entity == null) return;

			string state = readString(json, "state");
			// Any state other than ON, including a missing one, reads as off.
			bool on = state.Equals("ON", StringComparison.OrdinalIgnoreCase);
			SOLNOTECBaseDevice device = null;
			bool added = false;
			bool changed = false;

			switch (entity.Domain)
			{
			case "cover":
				{
					if (Door == null)
					{
						RatgdoDoor created = new RatgdoDoor(this, entity);
						adopt(created);
						// The door starts with the last obstruction reading, which may have come
						// before the door existed.
						created.setBlocked(obstructed);
						lock (deviceLock) setDoor(created);
						added = true;
					}
					else if (Door.Entity.Key != entity.Key) return;

					Door.setEntity(entity);
					double? position = readNumber(json, "position");
					// Position is preferred and value is the fallback; either must be a JSON
					// number to count.
					changed = Door.update(state, readString(json, "current_operation"), position.HasValue ? position : readNumber(json, "value"));
					device = Door;
					break;
				}
			case "light":
				{
					if (Light == null)
					{
						RatgdoLight created = new RatgdoLight(this, entity);
						adopt(created);
						lock (deviceLock) setLight(created);
						added = true;
					}
					else if (Light.Entity.Key != entity.Key) return;

					Light.setEntity(entity);
					changed = Light.update(on);
					device = Light;
					break;
				}
			case "lock":
				{
					if (Lock == null)
					{
						RatgdoLock created = new RatgdoLock(this, entity);
						adopt(created);
						lock (deviceLock) setLock(created);
						added = true;
					}
					else if (Lock.Entity.Key != entity.Key) return;

					Lock.setEntity(entity);
					changed = Lock.update(state.Equals("UNLOCKED", StringComparison.OrdinalIgnoreCase));
					device = Lock;
					break;
				}
			case "binary_sensor":
				{
					RatgdoSensor sensor;
					lock (deviceLock) sensor = sensors.FirstOrDefault(s => s.Entity.Key == entity.Key);
					if (sensor == null)
					{
						switch (entity.Key)
						{
						case "motion": sensor = new RatgdoSensor(this, entity, entity.Key, " Motion", "motion", "sensor"); break;
						case "obstruction": sensor = new RatgdoSensor(this, entity, entity.Key, " Obstruction", "obstruction", "sensor"); break;
						case "button": sensor = new RatgdoSensor(this, entity, entity.Key, " Button", "button", "button"); break;
						// Binary sensors other than these three never create a device.
						default: return;
						}
						adopt(sensor);
						lock (deviceLock) sensors.Add(sensor);
						added = true;
					}

					sensor.setEntity(entity);
					changed = sensor.update(on);
					device = sensor;

					// The obstruction reading is remembered even with no door yet, and also shown
					// as the door's entry error.
					if (entity.Key == "obstruction")
					{
						obstructed = on;
						RatgdoDoor current = Door;
						if (current != null && current.setBlocked(on))
							onDeviceChanged?.Invoke(current);
					}
					break;
				}
			case "text_sensor":
				// The firmware is stored on the board and never reported as a device change.
				if (entity.Key == "firmware_version") setFirmware(state);
				return;
			default:
				return;
			}

			// A new device is announced once as added, never also as changed.
			if (added)
			{
				onDeviceAdded?.Invoke(device);
				return;
			}
			if (changed) onDeviceChanged?.Invoke(device);
		}

		/// <summary>A new device takes the board's console and starts out available.</summary>
		private void adopt(SOLNOTECBaseDevice device)
		{
			device.onConsole = onConsole;
			device.onException = onException;
			device.isAvailable = true;
		}

		private static string readString(JObject json, string field)
		{
			JToken token = json?[field];
			// A missing or null field reads as an empty string, never null.
			if (token != null && token.Type != JTokenType.Null) return token.ToString();
			return string.Empty;
		}

		private static double? readNumber(JObject json, string field)
		{
			JToken token = json?[field];
			// Only JSON numbers count. A number sent as a string, such as "0.5", gives null.
			if (token == null || token.Type != JTokenType.Float && token.Type != JTokenType.Integer) return null;
			return Convert.ToDouble(((JValue)token).Value, CultureInfo.InvariantCulture);
		}

		/// <summary>Post one action to an entity over the control client; whether it succeeded.</summary>
		internal bool post(RatgdoEntity entity, string action)
		{
			onConsole?.Invoke(string.Format("ratgdo {0}: posting {1} <{2}>", Address, entity, action));
			if (entity == null || disposed) return false;
			try
			{
				lock (postLock)
				{
					SOLNOTECHttp http = controlHttp;
					// This is null once the board is disposed.
					if (http == null) return false;

					http.postString(entity.path(action), string.Empty, null, RatgdoBoard.cManufacturer);
					// Failure is logged with the HTTP status, or the reason there was no answer.
					if (http.Succeeded) return true;
					onConsole?.Invoke(string.Format("ratgdo {0}: posting {1} <{2}> failed: {3}", Address, entity, action, http.Answered ? string.Format("HTTP {0}", http.Status) : "no answer (" + http.NoAnswerReason + ")"));
				}
			}
			catch (Exception ex) { onException?.Invoke($"ratgdo {Address}: posting", ex); }
			return false;
		}
		#endregion
	}
}
