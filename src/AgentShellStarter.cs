/*
 * Starts one shared AgentShellRunner per process, or reuses it, and passes run options to it. Run
 * tries to make sure the temp folder exists, then either starts a runner through StartAgentShell
 * or, if this starter is flagged as running, waits up to five seconds for the runner to report
 * loaded or unloaded. After that wait it either goes down the restart path or forwards the options
 * to the live runner. Runner, both events and the lock are static, so every starter in the process
 * shares them. Exceptions go to telemetry and are not thrown, and Run always returns the starter
 * itself.
 */
using System;
using System.Threading;
using Tallavel.Shell;
using Tallavel.Utilities;
using Tallavel.Utilities.Api;
using NLog;
using System.ServiceModel;

namespace Tallavel.AgentShell
{
    [ServiceContract]
    public interface IAgentShellStarter
    {
        [OperationContract]
        object Run(AgentShellOptions options);
    }

    [Serializable]
    public class AgentShellStarter : MarshalByRefObject, IAgentShellStarter
    {
        /// <summary>
        /// Set by StartAgentShell before the runner is built, and cleared by the Unloaded handler
        /// of the runner that this instance created.
        /// </summary>
        public bool IsRunning { get; private set; }

        /// <summary>
        /// True only when this instance's flag is set and the shared runner exists and reports
        /// itself running; Run uses it after the wait to choose between restarting and forwarding
        /// options.
        /// </summary>
        public bool IsRunningValidate
        {
            get
            {
                if (!IsRunning)
                {
                    return false;
                }

                if (!HasRunner)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Replaced on each start and set to null by Unloaded, so readers should copy it to a local
        /// before use, as HasRunner does.
        /// </summary>
        public static AgentShellRunner Runner { get; private set; }

        /// <summary>
        /// HasRunner reads Runner once into a local, so an Unloaded that clears Runner meanwhile
        /// cannot surface as an exception here.
        /// </summary>
        public static bool HasRunner { get { var runner = Runner; return runner != null && runner.IsRunning; } }

        public object Run(AgentShellOptions options)
        {
            try
            {
                _logger.Info("Running");
                // Create the temp folder
                try
                {
                    // The temp folder is created only when the process is elevated; any failure is
                    // reported and does not stop the start below.
                    if (SystemUtility.IsRunningAsAdministrator())
                    {
                        var tempPath = System.IO.Path.GetTempPath();
                        if (!IoUtility.DirectoryExists(tempPath))
                        {
                            IoUtility.DirectoryCreate(tempPath, false);
                        }
                    }
                }
                catch (Exception ex)
                {
                    TelemetryApi.Instance.SendException(ex);
                }

                // This check runs without the lock; StartAgentShell checks again while holding the
                // lock.
                if (!IsRunning)
                {
                    StartAgentShell(options);
                }
                else
                {
                    _logger.Info("Already Running");
                    // Gives a runner that is still loading up to five seconds to finish or close,
                    // so IsRunningValidate sees a settled state; after a timeout it goes on
                    // regardless.
                    WaitForShellReadyOrClosed();
                    if (!IsRunningValidate)
                    {
                        _logger.Info("Already Running - Instance Restarting");
                        StartAgentShell(options);
                    }
                    else
                    {
                        _logger.Info("Already Running - Instance Running and Sending Run Options");
                        Runner.Run(options);
                    }
                }
            }
            catch (Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
            }
            _logger.Info("Finished");
            return this;
        }

        /// <summary>
        /// Uses double-checked locking: a cheap unlocked test, then the same test under _syncLock,
        /// so concurrent callers create at most one runner.
        /// </summary>
        private void StartAgentShell(AgentShellOptions options)
        {
            if (IsRunning)
            {
                return;
            }
            _logger.Info("Starting");
            lock (_syncLock)
            {
                // Check again now that we hold the lock
                if (IsRunning)
                {
                    return;
                }

                // The flag is raised before the runner exists so that any caller arriving
                // meanwhile returns early.
                IsRunning = true;

                // Setup Waits
                _runnerReadyEvent.Reset();
                _runnerClosedEvent.Reset();

                // Handle Events
                Runner = new AgentShellRunner(options, null);
                Runner.Loaded += (sender, args) =>
                {
                    _logger.Info("Application Loaded");
                    _runnerReadyEvent.Set();
                };
                Runner.Unloaded += (sender, args) =>
                {
                    _logger.Info("Application Unloaded");
                    // Clearing the flag and the shared Runner lets the next Run start a fresh
                    // runner; the closed event is set last to release any waiter.
                    IsRunning = false;
                    Runner = null;
                    _runnerClosedEvent.Set();
                };
            }

            // Called after the lock is released, so other callers are not held on _syncLock during
            // the runner's Run.
            Runner.Run(null);
            _logger.Info("Finished");
        }

        private void WaitForShellReadyOrClosed()
        {
            try
            {
                // Returns when either event is signalled or after five seconds; the index it
                // returns is ignored.
                WaitHandle.WaitAny(new WaitHandle[] { _runnerReadyEvent, _runnerClosedEvent }, TimeSpan.FromSeconds(5), false);
            }
            catch (Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
            }
        }

        private readonly static Logger _logger = LogManager.GetCurrentClassLogger();
        
        /// <summary>
        /// Manual-reset events stay signalled until the next StartAgentShell resets them, so a wait
        /// that begins after loading still returns at once.
        /// </summary>
        private readonly static ManualResetEvent _runnerReadyEvent = new ManualResetEvent(false);
        private readonly static ManualResetEvent _runnerClosedEvent = new ManualResetEvent(false);

        private static readonly object _syncLock = new object();
    }
}
