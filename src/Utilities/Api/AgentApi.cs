using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using NLog;

namespace Tallavel.Utilities.Api
{
    public class AgentApi
    {
        public static AgentApi Default { get; } = new AgentApi();

        /// <summary>
        /// The server's address, read from the setting TALLAVEL_API_URL at each call.
        /// </summary>
        internal static Uri ApiUrl
        {
            get { return new Uri(Environment.GetEnvironmentVariable("TALLAVEL_API_URL") ?? "http://localhost:5077/"); }
        }

        internal static readonly HttpClient Client = new HttpClient();

        /// <summary>
        /// Posts a heartbeat and returns the server's answer, or null on failure. With checkConfig
        /// it sends the version of the agent's configuration and stores a newer one that the
        /// server hands back.
        /// </summary>
        public string Heartbeat(bool checkConfig)
        {
            try
            {
                string query = "heartbeat?agent=" + Uri.EscapeDataString(Environment.MachineName);
                if (checkConfig)
                {
                    query += "&config_version=" + GetConfigVersion();
                }
                HttpResponseMessage response = Client.PostAsync(new Uri(ApiUrl, query), null).GetAwaiter().GetResult();
                string answer = response.EnsureSuccessStatusCode().Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (checkConfig && answer.Length > 0)
                {
                    File.WriteAllText(ConfigFileName, answer);
                }
                return answer;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Heartbeat failed");
                TelemetryApi.Instance.SendException(ex);
                return null;
            }
        }

        private static int GetConfigVersion()
        {
            string line = File.Exists(ConfigFileName) ? File.ReadLines(ConfigFileName).FirstOrDefault(l => l.StartsWith("version=")) : null;
            return line == null ? 0 : int.Parse(line.Substring("version=".Length));
        }

        private const string ConfigFileName = "tallavel_agent.config";

        private readonly static Logger _logger = LogManager.GetCurrentClassLogger();
    }
}
