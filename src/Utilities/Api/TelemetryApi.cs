using System;
using System.Net.Http;
using NLog;

namespace Tallavel.Utilities.Api
{
    public class TelemetryApi
    {
        public static TelemetryApi Instance { get; } = new TelemetryApi();

        /// <summary>
        /// Posts the exception's text to the server; it never throws, as it runs inside catch blocks.
        /// </summary>
        public void SendException(Exception exception)
        {
            try
            {
                var content = new StringContent(exception.ToString());
                AgentApi.Client.PostAsync(new Uri(AgentApi.ApiUrl, "telemetry"), content).GetAwaiter().GetResult().EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Telemetry not sent");
            }
        }

        private readonly static Logger _logger = LogManager.GetCurrentClassLogger();
    }
}
