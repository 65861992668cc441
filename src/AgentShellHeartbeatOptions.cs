using Tallavel.Messaging;
using Tallavel.Utilities.Api;

namespace Tallavel.AgentShell
{
    public class AgentShellHeartbeatOptions : CommandOptions
    {
        [CommandLine.Option('c', "check_config", DefaultValue = false, HelpText = "Check the configuration version and update if needed")]
        public bool CheckConfig { get; set; }

        [CommandLine.Option('u', "update", HelpText="Conduct the update check during the heartbeat", DefaultValue=false)]
        public bool Update { get; set; }
        
        public static void ProcessMessage(Message message)
        {
            // The cast throws InvalidCastException unless the message carries this options type.
            AgentShellHeartbeatOptions options = (AgentShellHeartbeatOptions)message.Parameters;
            // A help request returns before any heartbeat is sent.
            if (options.HandleHelp())
            {
                return;
            }

            // A null result from Heartbeat is the only failure signal here; any non-null result is
            // reported as success.
            if(AgentApi.Default.Heartbeat(options.CheckConfig) != null)
            {
                message.Output = "Finished heartbeat attempt\n";
                return;
            }
            message.IsError = true;
            message.Output = "Heartbeat failed -- please check the logs for more information\n";
        }
    }
}
