/*
 * Keeps a 16-bit level and notifies onAnalog subscribers when it changes. The level can be stepped
 * while a raise or lower button is held, ramped toward a target over about two seconds, or set
 * directly. Every change happens under analogSyncObject and bumps notifyCount through setValue.
 * Listeners are then called outside the lock by notifyListeners, which lets one thread at a time
 * deliver only the latest value. A timer is cancelled by bumping timerToken, so callbacks from an
 * older press or ramp find a stale token and change nothing. Static helpers convert between 0-100
 * percentages and the 0-65535 range, and scale values linearly.
 */
using System;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;

namespace SOLNOTEC.Support
{
    public delegate void SOLNOTECAnalogChanged(UInt16 value);

    public class SOLNOTECAnalog : IDisposable
    {

        private SOLNOTECAnalogChanged analogChanged;

        /// <summary>
        /// Same compare-and-swap subscription loop as the other events: it retries whenever another
        /// thread changed the delegate between the read and the exchange.
        /// </summary>
        public event SOLNOTECAnalogChanged onAnalog
        {
            add
            {
                var handler = analogChanged;
                SOLNOTECAnalogChanged comparand;

                do
                {
                    comparand = handler;
                    var source = (SOLNOTECAnalogChanged)Delegate.Combine(comparand, value);
                    handler = Interlocked.CompareExchange(ref analogChanged, source, comparand);
                }
                while ((object)handler != comparand);
            }
            remove
            {
                var handler = analogChanged;
                SOLNOTECAnalogChanged comparand;

                do
                {
                    comparand = handler;
                    var source = (SOLNOTECAnalogChanged)Delegate.Remove(comparand, value);
                    handler = Interlocked.CompareExchange(ref analogChanged, source, comparand);
                }
                while ((object)handler != comparand);
            }
        }
        /// <summary>
        /// Crestron1Percent times 99 is exactly Crestron99Percent (658 x 99 = 65142). 100 x 658
        /// would exceed 65535, so ToCrestron returns Crestron100Percent for 100 and above.
        /// </summary>
        public const UInt16 Crestron0Percent = 0;
        public const UInt16 Crestron1Percent = 658;
        public const UInt16 Crestron99Percent = 65142;
        public const UInt16 Crestron100Percent = 65535;

        #region members
        /// <summary>
        /// Receives exceptions thrown by onAnalog handlers; when it is null they are swallowed.
        /// </summary>
        public Action<String, Exception> onException;

        /// <summary>
        /// Min and Max bound the hold-to-step path and IncrementCrestron/DecrementCrestron; Ramp,
        /// updateAnalog and uShortValue do not clamp to them.
        /// </summary>
        private UInt16 min;

        private UInt16 max;

        private UInt16 analog;

        private Timer timer;

        /// <summary>
        /// Interval in milliseconds between repeated steps while a button is held.
        /// </summary>
        private UInt16 incrementTime;

        /// <summary>
        /// Delay in milliseconds after the first step before repeating begins.
        /// </summary>
        private UInt16 startTime;

        private readonly object analogSyncObject = new object();
        #endregion

        #region implements IDisposable
        /// <summary>
        /// Defaults: range 0 to 100, first repeat after 250 ms, then one step every 100 ms.
        /// </summary>
        public SOLNOTECAnalog()
        {
            Min = 0;
            Max = 100;
            incrementTimer = 100;
            startTimer = 250;
        }

        public override String ToString()
        {
            return String.Format("{0}:{1}", base.ToString(), uShortValue);
        }

        /// <summary>
        /// Only stops the timer; subscribers stay attached.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }
        #endregion implements IDisposable

        #region IAnalog
        public UInt16 Min { get => min; set => min = value; }

        public UInt16 Max { get => max; set => max = value; }

        /// <summary>
        /// Setting this property changes the value without bumping notifyCount, so no listener is
        /// notified; updateAnalog does notify.
        /// </summary>
        public UInt16 uShortValue
        {
            get
            {
                lock (analogSyncObject)
                {
                    return analog;
                }
            }
            set
            {
                lock (analogSyncObject)
                {
                    analog = value;
                }
            }
        }

        public UInt16 incrementTimer { get => incrementTime; set => incrementTime = value; }

        public UInt16 startTimer { get => startTime; set => startTime = value; }

        /// <summary>
        /// A press starts stepping up; a release stops whatever timer is running, including one
        /// started by Lower or Ramp.
        /// </summary>
        public void Raise(Boolean press)
        {
            if (press)
                Start(true);
            else
                Stop();
        }

        public void Lower(Boolean press)
        {
            if (press)
                Start(false);
            else
                Stop();
        }

        /// <summary>
        /// Does not cancel a running timer, so a hold or ramp in progress continues from the new
        /// value.
        /// </summary>
        public void updateAnalog(UInt16 analog)
        {
            lock (analogSyncObject)
            {
                setValue(analog);
            }
            notifyListeners();
        }

        /// <summary>
        /// Bumping timerToken also disables a callback the old timer has already queued.
        /// </summary>
        public void Stop()
        {
            lock (analogSyncObject)
            {
                cancelTimer();
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Replaces any hold or earlier ramp. Each tick lasts 2000 / distance ms, so the whole ramp
        /// takes about two seconds; when that is under 150 ms, the tick is fixed at 150 ms and the
        /// step grows instead. Example: 0 to 10 gives 200 ms ticks of 1. From 0 to 65535,
        /// 2000/65535 is about 0.03 ms, so steps = round(4915.1) + 1 = 4916 per 150 ms tick, about
        /// 14 ticks.
        /// </summary>
        public void Ramp(UInt16 target)
        {
            lock (analogSyncObject)
            {
                cancelTimer();

                var current = analog;
                // An equal target still goes through setValue, so listeners get one notification.
                if (target == current)
                {
                    setValue(target);
                }
                else
                {
                    var delay = 2000.00 / Math.Abs(target - current);
                    var steps = 1;
                    if (delay < 150.00)
                    {
                        steps = (int)Math.Round(150.00 / delay) + 1;
                        delay = 150.00;
                    }

                    var up = target > current;
                    var cancel = timerToken;

                    timer = new Timer(delay) { AutoReset = true };
                    timer.Elapsed += (object sender, ElapsedEventArgs e) =>
                    {
                        lock (analogSyncObject)
                        {
                            var next = analog;

                            // A tick from a cancelled ramp leaves the value alone.
                            if (timerToken == cancel)
                            {
                                if (up)
                                {
                                    // next + steps is computed as int, so it cannot wrap past
                                    // 65535; the last tick lands exactly on target and stops the
                                    // timer.
                                    if (next + steps < target)
                                    {
                                        next += (ushort)steps;
                                    }
                                    else
                                    {
                                        next = target;
                                        cancelTimer();
                                    }
                                }
                                else
                                {
                                    // next - steps is computed as int, so it cannot wrap below
                                    // zero; the last tick lands exactly on target and stops the
                                    // timer.
                                    if (next - steps > target)
                                    {
                                        next -= (ushort)steps;
                                    }
                                    else
                                    {
                                        next = target;
                                        cancelTimer();
                                    }
                                }
                                setValue(next);
                            }
                        }
                        // Notifies outside the lock; a tick that changed nothing finds notifyCount
                        // unchanged and calls no handler.
                        notifyListeners();
                    };
                    timer.Start();
                    // Returning here skips the notification below; listeners first hear from the
                    // ramp on its first tick.
                    return;
                }
            }
            notifyListeners();
        }

        /// <summary>
        /// Clamps to 0..100 first; for example, 50 gives 50 x 658 = 32900.
        /// </summary>
        public static UInt16 ToCrestron(Int32 percentage)
        {
            if (percentage <= 0)
            {
                return Crestron0Percent;
            }
            else if (percentage >= 100)
            {
                return Crestron100Percent;
            }
            return (UInt16)(percentage * Crestron1Percent);
        }

        /// <summary>
        /// Only 65535 maps exactly to 100; other values round to the nearest percent, for example
        /// 32900 / 658 + 0.5 = 50.5, which truncates to 50, and 65142 gives 99.
        /// </summary>
        public static UInt16 FromCrestron(ushort percentage)
        {
            if (percentage == Crestron100Percent)
            {
                return 100;
            }
            return (ushort)((float)percentage / Crestron1Percent + 0.5f);
        }

        /// <summary>
        /// Maps value linearly from the input range to the output range, truncated toward zero by
        /// the cast and not clamped; for example, Scale(25, 0, 100, 0, 1000) = 250. An empty input
        /// range returns outLow rather than dividing by zero.
        /// </summary>
        public static short Scale(short value, short inLow, short inHigh, short outLow, short outHigh)
        {
            if (inHigh == inLow)
            {
                return outLow;
            }
            else
            {
                return (short)((float)(value - inLow) / (inHigh - inLow) * (outHigh - outLow) + outLow);
            }
        }

        /// <summary>
        /// Bounded by this instance's Max and Min rather than by the Crestron constants.
        /// </summary>
        public UInt16 IncrementCrestron(UInt16 percentage)
        {
            if (percentage < Max)
            {
                percentage++;
            }
            return percentage;
        }

        public UInt16 DecrementCrestron(UInt16 percentage)
        {
            if (percentage > Min)
            {
                percentage--;
            }
            return percentage;
        }

        #endregion Public Methods

        #region Private Methods
        /// <summary>
        /// Takes one step at once. If there is room left, a one-shot timer waits startTimer ms and
        /// takes a second step; if room still remains, a repeating timer steps every incrementTimer
        /// ms until the limit. All stages share the token captured here, so one Stop ends whichever
        /// stage is active. Example with Max 100 and value 98: raise goes to 99 at once and to 100
        /// after 250 ms, where stepping ends. Intervals are kept at 1 ms or more because
        /// System.Timers.Timer rejects zero.
        /// </summary>
        private void Start(Boolean up)
        {
            lock (analogSyncObject)
            {
                cancelTimer();

                if (increment(up))
                {
                    var cancel = timerToken;
                    timer = new Timer(Math.Max(startTimer, (ushort)1)) { AutoReset = false };
                    timer.Elapsed += (object sender, ElapsedEventArgs e) =>
                    {
                        lock (analogSyncObject)
                        {
                            if (timerToken == cancel)
                            {
                                if (increment(up))
                                {
                                    timer = new Timer(Math.Max(incrementTimer, (ushort)1)) { AutoReset = true };
                                    timer.Elapsed += (object sender1, ElapsedEventArgs e1) =>
                                    {
                                        lock (analogSyncObject)
                                        {
                                            if (timerToken == cancel)
                                            {
                                                if (!increment(up))
                                                {
                                                    cancelTimer();
                                                }
                                            }
                                        }
                                        notifyListeners();
                                    };
                                    timer.Start();
                                }
                                else
                                {
                                    cancelTimer();
                                }
                            }
                        }
                        notifyListeners();
                    };
                    timer.Start();
                }
            }
            notifyListeners();
        }

        /// <summary>
        /// The caller must hold analogSyncObject. It always calls setValue, even at the limit, and
        /// returns whether another step in the same direction is possible.
        /// </summary>
        private Boolean increment(Boolean up)
        {
            UInt16 current = analog;
            UInt16 next;

            if (up)
            {
                next = current < Max ? (UInt16)(current + 1) : Max;
            }
            else
            {
                next = current > Min ? (UInt16)(current - 1) : Min;
            }

            setValue(next);
            return up ? next < Max : next > Min;
        }

        /// <summary>
        /// Every change must go through here under the lock; the bump to notifyCount is what
        /// notifyListeners compares with notifyToken.
        /// </summary>
        private void setValue(UInt16 value)
        {
            analog = value;
            notifyCount++;
        }

        /// <summary>
        /// Generation counter for timers: each callback captures it at start and acts only while it
        /// is unchanged.
        /// </summary>
        private int timerToken;

        private int notifyCount;

        /// <summary>
        /// The notifyCount value last delivered to listeners.
        /// </summary>
        private int notifyToken = 0;

        /// <summary>
        /// 1 while a thread is delivering notifications; it is claimed with CompareExchange.
        /// </summary>
        private int inNotify = 0;

        private void cancelTimer()
        {
            timerToken++;

            if (timer != null)
            {
                timer.Stop();
                timer.Dispose();
                timer = null;
            }
        }

        /// <summary>
        /// Only the thread that switches inNotify from 0 to 1 delivers; any other caller returns at
        /// once and relies on that thread. Handlers run outside the lock, so a handler can call
        /// updateAnalog without deadlock, and several changes made during one handler call are
        /// delivered once as the latest value. After the flag is released, the counts are checked
        /// again so a change made just before the release is still delivered.
        /// </summary>
        private void notifyListeners()
        {
            while (Interlocked.CompareExchange(ref inNotify, 1, 0) == 0)
            {
                try
                {
                    while (true)
                    {
                        UInt16 value;

                        lock (analogSyncObject)
                        {
                            if (notifyCount == notifyToken)
                            {
                                break;
                            }
                            notifyToken = notifyCount;
                            value = analog;
                        }

                        try
                        {
                            // A throwing handler is reported through onException and the delivery
                            // loop carries on.
                            analogChanged?.Invoke(value);
                        }
                        catch (Exception ex)
                        {
                            onException?.Invoke("SOLNOTEC.SDK.Device.SOLNOTECAnalog.notifyListeners", ex);
                        }
                    }
                }
                finally
                {
                    Volatile.Write(ref inNotify, 0);
                }
                lock (analogSyncObject)
                {
                    if (notifyCount == notifyToken)
                    {
                        break;
                    }
                }
            }
        }
        #endregion Private Methods
    }
}
