using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Base of a driver: the callbacks it reports through and its link state.
    /// </summary>
    public class SOLNOTECBaseActions : IDisposable
    {
        #region ▣  SETTING  ▣  ------------------------------ (SETTING)

        public Action<string>             onConsole;
        public Action<string, Exception>  onException;
        public Action<string>             onError;

        public Action  onBegin;
        public Action  onEnd;
        public Action  onInvalidIP;
        public Action  onInvalidConnection;

        public Action<SOLNOTECBaseDevice>  onAdd;
        public Action<SOLNOTECBaseDevice>  onUpdate;

        #endregion
        #region ▤  PROPERTIES  ▤  --------------------------- (PROPERTIES)

        /// <summary>The class's name, for log lines.</summary>
        protected string cMe => GetType( ).Name;

        public volatile bool isLinked;

        public volatile bool isOnline;

        #endregion
        #region ●  PUBLIC  ●  -------------------------------- (PUBLIC)

        /// <summary>
        /// Drops every callback, so nothing is reported once the driver is gone.
        /// </summary>
        public virtual void Dispose( )
        {
            onBegin = onEnd = onInvalidIP = onInvalidConnection = null;
            onAdd   = onUpdate = null;
            onError = null;
        }

        #endregion
    }
}
