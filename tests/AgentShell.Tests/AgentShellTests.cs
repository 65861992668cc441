using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Tallavel.Messaging;
using Xunit;

namespace Tallavel.AgentShell.Tests
{
    // Starts the server stand-in on a free local port, which TALLAVEL_API_URL names.
    public class ServerFixture : IDisposable
    {
        public ServerFixture()
        {
            // This is set before the server starts, so heartbeats from this test process reach
            // this server.
            Environment.SetEnvironmentVariable("TALLAVEL_API_URL", Url);
            _server = AgentShellTests.Launch("TallavelServer.dll --urls " + Url, _output);
            // Blocks until the server reports it is listening, for up to 20 seconds.
            AgentShellTests.WaitFor(_output, "Now listening");
        }

        public readonly string Url = AgentShellTests.FreeUrl();

        public void Dispose()
        {
            // Kill(true) ends the whole process tree started through dotnet.
            _server.Kill(true);
        }

        private readonly StringBuilder _output = new StringBuilder();
        private readonly Process _server;
    }

    // The tests that start processes or serve agent_shell_pipe, in one class so they run in turn.
    public class AgentShellTests : IClassFixture<ServerFixture>
    {
        public AgentShellTests(ServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void StarterHandsOptionsToRunningShellAndCloses()
        {
            var starter = new AgentShellStarter();
            var first = new Thread(() => starter.Run(null));
            first.Start();
            // The first Run blocks while it serves the pipe, so it runs on its own thread, and
            // HasRunner shows it has started.
            SpinWait.SpinUntil(() => AgentShellStarter.HasRunner, 5000);
            var runner = AgentShellStarter.Runner;
            TextWriter stdout = Console.Out;
            var help = new StringWriter();
            // Help goes to Console.Out, so standard output is swapped to capture it and restored
            // right after.
            Console.SetOut(help);
            object result = starter.Run(new AgentShellOptions { Heartbeat = new AgentShellHeartbeatOptions { Help = true } });
            Console.SetOut(stdout);
            Assert.Same(starter, result);
            Assert.Contains("--check_config", help.ToString());

            // Close ends the first thread's loop, and Join allows five seconds for Run to return.
            runner.Close();
            Assert.True(first.Join(5000));
            Assert.False(runner.IsRunning);
            Assert.False(starter.IsRunning);
        }

        [Fact]
        public void LaterLaunchForwardsHeartbeatToFirstLaunch()
        {
            var output = new StringBuilder();
            using (Process first = Launch("AgentShell.dll", output))
            {
                try
                {
                    WaitFor(output, "Application Loaded");
                    var later = new StringBuilder();
                    Assert.Equal(0, RunToEnd("AgentShell.dll heartbeat", later));
                    WaitFor(output, "Finished heartbeat attempt");
                    Assert.Contains("Received command 'heartbeat'", Read(output));

                    // The exit code stays 0 even for an unknown option, and the error shows only
                    // in the later launch's output.
                    Assert.Equal(0, RunToEnd("AgentShell.dll heartbeat --bogus", later));
                    Assert.Contains("Option '--bogus' is unknown", Read(later));
                }
                finally
                {
                    first.Kill(true);
                }
            }
        }

        [Fact]
        public void HeartbeatReachesServerAndCheckConfigUpdatesConfiguration()
        {
            // Starting with no local config makes check_config write one, and it must equal
            // agent.config.
            File.Delete("tallavel_agent.config");
            Assert.Equal("Finished heartbeat attempt\n", Heartbeat(new AgentShellHeartbeatOptions { CheckConfig = true }).Output);
            Assert.Equal(File.ReadAllText("agent.config"), File.ReadAllText("tallavel_agent.config"));

            // The server answers empty to the version it handed out, so the file stays as it is.
            File.AppendAllText("tallavel_agent.config", "kept=1\n");
            Heartbeat(new AgentShellHeartbeatOptions { CheckConfig = true });
            Assert.EndsWith("kept=1\n", File.ReadAllText("tallavel_agent.config"));
        }

        [Fact]
        public void HeartbeatFailsWhenNothingListens()
        {
            // A port that was just freed gives a refused connection. The fixture URL is restored
            // before the asserts so that a failed assert cannot leave it changed.
            Environment.SetEnvironmentVariable("TALLAVEL_API_URL", FreeUrl());
            Message message = Heartbeat(new AgentShellHeartbeatOptions());
            Environment.SetEnvironmentVariable("TALLAVEL_API_URL", _server.Url);
            Assert.True(message.IsError);
            Assert.Equal("Heartbeat failed -- please check the logs for more information\n", message.Output);
        }

        [Fact]
        public void HelpReturnsBeforeAnyHeartbeat()
        {
            Assert.Null(Heartbeat(new AgentShellHeartbeatOptions { Help = true }).Output);
        }

        internal static string FreeUrl()
        {
            // Port 0 lets the system pick a free port. It is released at once, so another process
            // could take it before the test uses it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://127.0.0.1:" + port + "/";
        }

        internal static Process Launch(string arguments, StringBuilder output)
        {
            var process = new Process { StartInfo = new ProcessStartInfo("dotnet", arguments) { RedirectStandardOutput = true, RedirectStandardError = true } };
            // Output and error events arrive on other threads, so each append is locked, and Read
            // takes the same lock.
            DataReceivedEventHandler append = (sender, e) => { lock (output) { output.AppendLine(e.Data); } };
            process.OutputDataReceived += append;
            process.ErrorDataReceived += append;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        internal static void WaitFor(StringBuilder output, string text)
        {
            // Waits up to 20 seconds, then asserts with the whole output as the failure message.
            SpinWait.SpinUntil(() => Read(output).Contains(text), 20000);
            Assert.True(Read(output).Contains(text), Read(output));
        }

        private static int RunToEnd(string arguments, StringBuilder output)
        {
            using (Process process = Launch(arguments, output))
            {
                Assert.True(process.WaitForExit(20000));
                // The wait without a timeout lets the redirected output finish arriving before the
                // exit code is read.
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private static string Read(StringBuilder output)
        {
            lock (output)
            {
                return output.ToString();
            }
        }

        private static Message Heartbeat(AgentShellHeartbeatOptions options)
        {
            var message = new Message { Parameters = options };
            AgentShellHeartbeatOptions.ProcessMessage(message);
            return message;
        }

        private readonly ServerFixture _server;
    }
}
