using System;

namespace ObmeRia
{
    public class LogTimer : IDisposable
    {
        private readonly string _id;
        private bool _disposed;

        /// <summary>
        ///     Records the start of a timing period, to be closed with the Dispose() method, generally via a "Using" block.
        /// </summary>
        public LogTimer(string id)
        {
            // The start entry is logged at Timing level and attributed to this constructor.
            _id = id;
            Log.TimingStart(id);
        }

        public void Dispose()
        {
            Log.TimingStop(_id);
            _disposed = true;
        }

        /// <summary>
        ///     If someone forgets to dispose the log and it's being garbage collected, then log an error.
        /// </summary>
        ~LogTimer()
        {
            // This runs on the finalizer thread, only if Dispose was never called.
            if (!_disposed)
                Log.Error(String.Format("Logging Timer \"{0}\" still running.", _id));
        }
    }
}
