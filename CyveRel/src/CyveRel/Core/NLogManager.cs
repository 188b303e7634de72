/*
 * Configures NLog once per process with a single file target that every logger writes to, placed
 * in the common application data folder.
 */
using NLog;
using NLog.Config;
using NLog.Targets;
using System.IO;

namespace CyveRel.Core
{
    public static class NLogManager
    {
        private static readonly LogLevel DefaultMinimumLevel = LogLevel.Error;
        private static bool _initialized;

        public static void Initialize(string logFileName, LogLevel minLevel = null)
        {
            // Only the first call has an effect. Later calls are ignored even with other
            // arguments.
            if (!_initialized)
            {
                // The flag is set before the attempt, so a configuration that throws is not
                // retried.
                _initialized = true;
                try
                {
                    var loggingConfiguration = new LoggingConfiguration();
                    // Accepts events from minLevel, or Error when none is given, up to Fatal, for
                    // every logger name.
                    loggingConfiguration.AddRule(
                        minLevel: (minLevel ?? DefaultMinimumLevel),
                        maxLevel: LogLevel.Fatal,
                        target: new FileTarget("logfile")
                        {
                            FileName = Path.Combine(AssemblyHelper.CommonAppDataPath, logFileName)
                        },
                        loggerNamePattern: "*"
                    );
                    LogManager.Configuration = loggingConfiguration;
                }
                catch
                {
                }
            }
        }
    }
}
