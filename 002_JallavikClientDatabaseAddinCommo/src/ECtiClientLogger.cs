/*
 * Adds an NLog file target and a rule from the constructor to the process-wide NLog configuration,
 * and Dispose removes both. Assigning the changed configuration back makes NLog apply it at once.
 */
namespace Jallavik.Client.DatabaseAddinCommons
{
    using NLog;
    using NLog.Config;
    using NLog.Targets;
    using System;
    using System.IO;
    using System.Reflection;

    /// <summary>
    /// Routes the add-in's NLog output into a file in the client's local directory
    /// (Logs\&lt;assembly&gt;.log) while it lives; Dispose removes the target again.
    /// </summary>
    public class ECtiClientLogger : IDisposable
    {
        private readonly FileTarget _target;
        private readonly LoggingRule _rule;

        public ECtiClientLogger()
        {
            var dir = PCObjectModel.GetRegistryString("ClientApplicationLocalDirectory") ?? Path.GetTempPath();
            // The assembly that calls the constructor names both the log file and the target.
            var addin = Assembly.GetCallingAssembly().GetName().Name;
            // The GUID keeps target names unique, so two instances from one add-in do not collide
            // even though they write the same file.
            _target = new FileTarget(addin + Guid.NewGuid().ToString("N")) { FileName = Path.Combine(dir, "Logs", addin + ".log") };
            // The rule sends Debug and above from every logger to this target.
            _rule = new LoggingRule("*", LogLevel.Debug, _target);
            var config = LogManager.Configuration ?? new LoggingConfiguration();
            config.AddTarget(_target);
            config.LoggingRules.Add(_rule);
            LogManager.Configuration = config;
        }

        public void Dispose()
        {
            var config = LogManager.Configuration;
            // Without a configuration there is nothing to remove.
            if (config == null)
                return;
            config.LoggingRules.Remove(_rule);
            config.RemoveTarget(_target.Name);
            LogManager.Configuration = config;
        }
    }
}
