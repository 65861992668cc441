using CommandLine;
using Tallavel.Messaging;

namespace Tallavel.AgentShell
{
    public class AgentShellOptions
    {
        public static AgentShellOptions Instance { get; } = new AgentShellOptions();

        public string[] CommandLineArguments { get; set; }

        [VerbOption(HeartbeatVerb)]
        public AgentShellHeartbeatOptions Heartbeat { get; set; }

        /// <summary>
        /// The verb and the arguments to forward to the running instance, or null without a verb.
        /// </summary>
        public PipeMessage ToPipeMessage()
        {
            if (Heartbeat == null)
            {
                return null;
            }
            return new PipeMessage { Command = HeartbeatVerb, Arguments = CommandLineArguments };
        }

        private const string HeartbeatVerb = "heartbeat";
    }
}
