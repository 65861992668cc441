/*
 * Entry point guarded by a named mutex. The process that creates the mutex runs an
 * AgentShellStarter with the parsed command line. Any later process turns the options into a
 * PipeMessage, writes it to "agent_shell_pipe" and sleeps one second before exiting. Logging is
 * set up first, and in the finally block the mutex is disposed and logging is stopped last.
 * Command-line options are parsed lazily and cached only when parsing succeeds.
 */
using System;
using System.Diagnostics;
using System.Threading;
using CommandLine;
using NLog;
using Tallavel.Logging;
using Tallavel.Messaging;
using Tallavel.Shell;
using Tallavel.Utilities;
using Tallavel.Utilities.Api;

namespace Tallavel.AgentShell
{
    public static class Program
    {
        static Program()
        {
            _logger = LogManager.GetCurrentClassLogger();
        }

        private static readonly Logger _logger;

        [STAThread]
        static void Main()
        {
            SetupLogging();
            _logger.Info(LoggingManager.GetMajorEventLogMessageStarting("AgentShell"));

            // Setup variables
            bool firstInstance = false;

            try
            {
                try
                {
                    // Failing to set the priority is only reported, so startup continues.
                    Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.Normal;
                }
                catch (Exception ex)
                {
                    TelemetryApi.Instance.SendException(ex);
                }

                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

                AgentShellStarter agentShellStarter = null;
                // firstInstance tells whether this process created the mutex; CreateMutex also
                // hands back the object used to lock around its disposal.
                _singletonMutex = AppMutex.CreateMutex(AppMutex.DefaultAppMutexName, out firstInstance, out _singletonMutexSyncLock);

                // If this instance of the app is the first ...
                if (firstInstance)
                {
                    // start the app.
                    _logger.Info("Application Starting. Created Singleton Mutex.");
                    agentShellStarter = new AgentShellStarter();
                }
                else
                {
                    _logger.Info("Application Mutex Already Created.");
                }

                if (agentShellStarter != null)
                {
                    agentShellStarter.Run(CommandLineOptions);
                }
                else
                {
                    // Null when parsing failed or no pipe message results; returning here still
                    // runs the finally block.
                    PipeMessage pipeMessage = CommandLineOptions?.ToPipeMessage();
                    if (pipeMessage == null)
                    {
                        return;
                    }

                    _logger.Info("Found Command '{0}' to pipe to singleton instance", pipeMessage.Command);

                    new PipeWriter("agent_shell_pipe", false).Write(pipeMessage);

                    // We need this sleep for the message to be read by the pipe server
                    Thread.Sleep( TimeSpan.FromSeconds(1));
                }
            }
            finally
            {
                // Don't actually need to always release this, but it does no harm.
                if (_singletonMutex != null)
                {
                    // firstInstance is passed along so disposal knows whether this process created
                    // the mutex.
                    lock (_singletonMutexSyncLock)
                    {
                        AppMutex.DisposeMutex(_singletonMutex, AppMutex.DefaultAppMutexName, firstInstance);
                    }
                    _singletonMutexSyncLock = null;
                    _singletonMutex = null;
                }

                _logger.Info(LoggingManager.GetMajorEventLogMessageEnding("AgentShell"));
                StopLogging();
            }
        }

        #region CommandLine Options
        static string[] _commandLineArguments;
        internal static string[] CommandLineArguments
        {
            // Cached on first read; the first element of GetCommandLineArgs is the program path.
            get { return _commandLineArguments ?? (_commandLineArguments = Environment.GetCommandLineArgs()); }
        }

        private static AgentShellOptions _commandLineOptions;
        internal static AgentShellOptions CommandLineOptions
        {
            get
            {
                if (_commandLineOptions != null)
                {
                    return _commandLineOptions;
                }

                // Parsing fills the shared AgentShellOptions.Instance in place rather than a new
                // object.
                var options = AgentShellOptions.Instance;
                var parser = new Parser(with =>
                {
                    with.HelpWriter = Console.Error;
                });
                // Strict parsing writes help and errors to standard error.
                var parsed = parser.ParseArgumentsStrict(CommandLineArguments, options);
                if (!parsed)
                {
                    // On failure nothing is cached, so this returns null and the next access
                    // parses again.
                    return _commandLineOptions;
                }

                // Stores the subset of the arguments that starts at index 1, which skips the
                // program path.
                options.CommandLineArguments = ArrayUtility.Subset(CommandLineArguments, 1, 0);
                _commandLineOptions = options;
                return _commandLineOptions;
            }
        }
        #endregion

        #region Init/Deinit
        private static void SetupLogging()
        {
            try
            {
                LoggingManager.ChangeToAssemblyDirectory();
                LoggingManager.SetupLogging("tallavel_agent.log", true);
            }
            catch (Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
            }
        }

        private static void StopLogging()
        {
            try
            {
                LoggingManager.Dispose();
            }
            catch (Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
            }
        }
        #endregion

        #region Events

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Logs the exception and also sends it to telemetry.
            _logger.Error((Exception)e.ExceptionObject);
            TelemetryApi.Instance.SendException((Exception)e.ExceptionObject);
        }

        #endregion

        #region Private Fields
        private static Mutex _singletonMutex;

        private static object _singletonMutexSyncLock;
        #endregion
    }
}
