namespace Jallavik.Client.DatabaseAddinCommons
{
    using NLog;
    using System;
    using System.Diagnostics;

    /// <summary>
    /// Times the block it wraps in a using statement and logs the label with the elapsed time on
    /// Dispose.
    /// </summary>
    public class MeasureExecutionTime : IDisposable
    {
        private static Logger _log = LogManager.GetCurrentClassLogger();

        private readonly string _label;
        private readonly Stopwatch _watch = Stopwatch.StartNew();

        public MeasureExecutionTime(string label)
        {
            _label = label;
        }

        public void Dispose()
        {
            _watch.Stop();
            _log.Debug("{0} took {1} ms", _label, _watch.ElapsedMilliseconds);
        }
    }
}
