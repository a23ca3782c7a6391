using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Calls back after a number of seconds: once, or again every period when repeating, and at
    /// once as well when immediate. Dispose cancels whatever is still due.
    /// </summary>
    public class SOLNOTECTimer : IDisposable
    {
        private Timer timer;

        public SOLNOTECTimer(Action callback, int seconds, bool isRepeating, bool isImmediate)
        {
            int period = Math.Max( 0, seconds ) * 1000;

            timer = new Timer( _ => callback( ), null, isImmediate ? 0 : period, isRepeating ? Math.Max( 1, period ) : Timeout.Infinite );
        }

        public void Dispose( )
        {
            Interlocked.Exchange( ref timer, null )?.Dispose( );
        }
    }
}
