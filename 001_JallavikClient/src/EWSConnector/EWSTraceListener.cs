using System.IO;

using Jallavik.Client.DatabaseAddinCommons;

using Microsoft.Exchange.WebServices.Data;

namespace Jallavik.Client.EWSConnector
{
    class EWSTraceListener : ITraceListener
    {
        private string _acc = "";
        private string _path;

        /// <param name="acc">the account (to be shown in the log files).</param>
        public EWSTraceListener(string acc)
        {
            _acc = acc;
            // One file per account under ClientApplicationLocalDirectory.
            _path = Path.Combine(PCObjectModel.GetRegistryString("ClientApplicationLocalDirectory"), string.Format("ewsTrace_{0}.log", _acc));
        }

        /// <summary>
        /// Static, so writes from all instances are serialized, not only those for one account.
        /// </summary>
        private static object logLock = new object();

        /// <summary>
        /// interface member, writes the given data in the trace file.
        /// </summary>
        public void Trace(string traceType, string traceMessage)
        {
            lock (logLock)
            {
                // Opened and closed on each call, so every line is flushed to the file before
                // returning; traceType is not written.
                using (StreamWriter log = File.AppendText(_path))
                {
                    log.WriteLine(traceMessage);
                }
            }
        }
    }
}
