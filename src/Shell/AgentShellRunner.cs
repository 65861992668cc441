using System;
using System.IO.Pipes;
using System.Threading;
using CommandLine;
using NLog;
using Tallavel.AgentShell;
using Tallavel.Messaging;
using Tallavel.Utilities.Api;

namespace Tallavel.Shell
{
    /// <summary>
    /// Carries out the options given at start, then takes further options as messages on a named
    /// pipe until Close or Ctrl+C.
    /// </summary>
    public class AgentShellRunner
    {
        public AgentShellRunner(AgentShellOptions options, string pipeName)
        {
            _options = options;
            // A null name falls back to agent_shell_pipe.
            _pipeName = pipeName ?? "agent_shell_pipe";
        }

        public event EventHandler Loaded;
        public event EventHandler Unloaded;

        public bool IsRunning { get; private set; }

        /// <summary>
        /// On a runner that is not running: carries out the constructor's options, then serves the
        /// pipe until Close. On a running one: carries out the given options.
        /// </summary>
        public void Run(AgentShellOptions options)
        {
            // A second Run on the same instance runs its options at once and returns, so only one
            // loop ever serves the pipe.
            if (IsRunning)
            {
                Execute(options);
                return;
            }
            IsRunning = true;
            // Ctrl+C closes the runner instead of ending the process, and the handler is removed
            // before Run returns.
            Console.CancelKeyPress += OnCancelKeyPress;
            Loaded?.Invoke(this, EventArgs.Empty);
            Execute(_options);
            // Each pass serves one connection, and Close ends a pending wait through the token.
            while (!_closing.IsCancellationRequested)
            {
                ServePipe();
            }
            Console.CancelKeyPress -= OnCancelKeyPress;
            IsRunning = false;
            Unloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Close()
        {
            _closing.Cancel();
        }

        private void ServePipe()
        {
            try
            {
                // A fresh server stream is made for each connection, and disposing it frees the
                // pipe name for the next pass.
                using (var server = new NamedPipeServerStream(_pipeName, PipeDirection.In))
                {
                    // Close makes this throw OperationCanceledException, which is swallowed so
                    // that the loop sees the request and ends.
                    server.WaitForConnectionAsync(_closing.Token).GetAwaiter().GetResult();
                    PipeMessage message = PipeMessage.ReadFrom(server);
                    _logger.Info("Received command '{0}'", message.Command);
                    var options = new AgentShellOptions();
                    // Help and parse errors go to standard error, and a message that fails to
                    // parse is not executed.
                    if (new Parser(with => with.HelpWriter = Console.Error).ParseArgumentsStrict(message.Arguments, options))
                    {
                        Execute(options);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                TelemetryApi.Instance.SendException(ex);
                // A pipe that cannot be served is tried again after a pause, not in a busy loop.
                _closing.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(1));
            }
        }

        private static void Execute(AgentShellOptions options)
        {
            // Null options, or options without a heartbeat, do nothing.
            if (options?.Heartbeat == null)
            {
                return;
            }
            var message = new Message { Parameters = options.Heartbeat };
            AgentShellHeartbeatOptions.ProcessMessage(message);
            if (message.IsError)
            {
                _logger.Error(message.Output.TrimEnd());
            }
            else if (message.Output != null)
            {
                _logger.Info(message.Output.TrimEnd());
            }
        }

        private void OnCancelKeyPress(object sender, ConsoleCancelEventArgs e)
        {
            // Setting Cancel keeps the runtime from ending the process, so Run can unwind and
            // raise Unloaded.
            e.Cancel = true;
            Close();
        }

        private readonly AgentShellOptions _options;
        private readonly string _pipeName;
        /// <summary>
        /// The source is cancelled once and never reset, so after Close, Run only carries out its
        /// options and returns.
        /// </summary>
        private readonly CancellationTokenSource _closing = new CancellationTokenSource();

        private readonly static Logger _logger = LogManager.GetCurrentClassLogger();
    }
}
