using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Base of a unit's controller: the callbacks through which it reports to its platform, and
    /// the state that the platform reads from it.
    /// </summary>
    public abstract class SOLNOTECBaseActions : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<string> onError;
        public Action onInvalidIP;
        public Action onInvalidLogin;
        /// <summary>Around a link, before and after its first read.</summary>
        public Action onBegin;
        public Action onEnd;
        /// <summary>A device of the unit seen for the first time, and a change to one.</summary>
        public Action<SOLNOTECBaseDevice> onAdd;
        public Action<SOLNOTECBaseDevice> onUpdate;

        public string Address { get; protected set; } = string.Empty;
        public volatile bool isLinked;
        public volatile bool isOnline;
        public int pollingSeconds { get; set; } = 30;
        public string Model { get; protected set; } = string.Empty;
        public string FirmwareVersion { get; protected set; } = string.Empty;

        /// <summary>Stops polling, timers and the session.</summary>
        public abstract void Dispose();
    }
}
