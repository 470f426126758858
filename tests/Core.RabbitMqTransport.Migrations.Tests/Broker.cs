using Newtonsoft.Json;
using RabbitMQ.Client;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Core.RabbitMqTransport.Migrations.Tests;

/// <summary>
/// Runs the program's MigrationRunner against the local broker and reads the broker back.
/// </summary>
public static class Broker
{
    public static IConnection Connect() => new ConnectionFactory { Uri = new Uri("amqp://guest:guest@localhost:5672/") }.CreateConnection();

    public static object Q(string name, bool durable = true) => new { name, durable, auto_delete = false };

    public static object E(string name, string type = "topic") => new { name, type, durable = true, auto_delete = false };

    public static object B(string source, string destination, string type = "queue", string key = "") =>
        new { source, destination, destination_type = type, routing_key = key };

    public static string Definition(object[] queues, object[] exchanges, object[] bindings) =>
        JsonConvert.SerializeObject(new { queues, exchanges, bindings });

    /// <summary>
    /// Runs the migration with noQuestions=true and the given "name=value" environment variables,
    /// in a new current folder holding the definition when one is given.
    /// </summary>
    public static async Task Run(string? definition, params string[] settings)
    {
        string previous = Directory.GetCurrentDirectory();
        string folder = Directory.CreateTempSubdirectory().FullName;
        string[][] variables = settings.Append("noQuestions=true").Select(o => o.Split('=', 2)).ToArray();
        try
        {
            foreach (string[] variable in variables) Environment.SetEnvironmentVariable(variable[0], variable[1]);
            if (definition != null) File.WriteAllText(Path.Combine(folder, "definition.json"), definition);
            Directory.SetCurrentDirectory(folder);
            await new MigrationRunner().Run();
        }
        finally
        {
            Directory.SetCurrentDirectory(previous);
            Directory.Delete(folder, true);
            foreach (string[] variable in variables) Environment.SetEnvironmentVariable(variable[0], null);
        }
    }

    /// <summary>
    /// The broker's queues, exchanges and bindings, less the built-in ones, one sorted line each.
    /// </summary>
    public static async Task<string[]> State()
    {
        var client = new RabbitMqManagementClient("http://localhost:15672/", "guest", "guest");
        var queues = (await client.GetAllQueues()).Select(o => $"queue {o.Name} durable={o.Durable}");
        var exchanges = (await client.GetAllExchanges()).Where(o => o.Name != "" && !o.Name.StartsWith("amq."))
                                                        .Select(o => $"exchange {o.Name} {o.Type}");
        var bindings = (await client.GetAllBindings()).Where(o => o.Source != "")
                                                      .Select(o => $"binding {o.Source} -> {o.DestinationType} {o.Destination} '{o.RoutingKey}'");
        return queues.Concat(exchanges).Concat(bindings).Order().ToArray();
    }
}
