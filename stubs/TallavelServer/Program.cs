// Stand-in for the Tallavel server that the agent reports to: a small ASP.NET minimal API with the
// two calls that AgentShell makes, written from the agent's side of them.
using System.Collections.Concurrent;

var app = WebApplication.Create(args);
var heartbeats = new ConcurrentDictionary<string, int>();
string configPath = Path.Combine(AppContext.BaseDirectory, "agent.config");

// Counts and logs the agent's heartbeats; answers with agent.config when the agent's
// configuration version is lower than that file's, else with an empty body.
app.MapPost("/heartbeat", (string agent, int? config_version) =>
{
    int count = heartbeats.AddOrUpdate(agent, 1, (_, n) => n + 1);
    app.Logger.LogInformation("Heartbeat {Count} from {Agent}", count, agent);
    string version = File.ReadLines(configPath).First(l => l.StartsWith("version=")).Substring("version=".Length);
    return config_version < int.Parse(version) ? File.ReadAllText(configPath) : "";
});
app.MapPost("/telemetry", async (HttpRequest request) =>
{
    app.Logger.LogWarning("Telemetry: {Body}", await new StreamReader(request.Body).ReadToEndAsync());
});
app.Run();
