using System;
using System.IO;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace Tallavel.Logging
{
    public static class LoggingManager
    {
        public static string GetMajorEventLogMessageStarting(string name)
        {
            return "========== " + name + " Starting ==========";
        }

        public static string GetMajorEventLogMessageEnding(string name)
        {
            return "========== " + name + " Ending ==========";
        }

        /// <summary>
        /// Relative paths, such as the log file name passed to SetupLogging, resolve against the
        /// application directory after this call.
        /// </summary>
        public static void ChangeToAssemblyDirectory()
        {
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        }

        public static void SetupLogging(string fileName, bool logToConsole)
        {
            var config = new LoggingConfiguration();
            // With KeepFileOpen false, the file is closed after each write instead of being held
            // open.
            config.AddRuleForAllLevels(new FileTarget("file") { FileName = fileName, KeepFileOpen = false });
            if (logToConsole)
            {
                config.AddRuleForAllLevels(new ConsoleTarget("console"));
            }
            // This replaces any earlier configuration as a whole.
            LogManager.Configuration = config;
        }

        public static void Dispose()
        {
            LogManager.Shutdown();
        }
    }
}
