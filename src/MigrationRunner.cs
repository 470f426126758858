/*
 * Brings a RabbitMQ broker in line with definition.json, read from the current working directory.
 * Settings come from YAML files and environment variables. The broker's current queues, exchanges
 * and bindings are read through the management HTTP API and compared with the definition using the
 * model comparers, which gives sets to add and to delete plus a projected end state. That end
 * state is validated before anything changes. After an optional console confirmation, and unless
 * dry mode is set, the changes go out over one AMQP channel in a fixed order: unbind, delete
 * queues, delete exchanges, declare queues, declare exchanges, bind.
 */
using System.Collections.Immutable;
using System.Text.RegularExpressions;
using Core.Configuration.Yaml;
using Core.Serialization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using RabbitMQ.Client;

namespace Core.RabbitMqTransport.Migrations;

using Models;

public class MigrationRunner
{
    // Built-in exchanges: "amq." plus a word at the start of the name.
    private static readonly Regex _builtInExchange = new("^amq\\.\\w+");

    private readonly IConfiguration _configuration;
    /// <summary>
    /// When true, Run applies changes without asking for confirmation; it is read from the
    /// "noQuestions" key and is false when the key is missing.
    /// </summary>
    private readonly bool _quiet;
    /// <summary>
    /// When true, Run stops after validation and the prompt, before any AMQP connection is opened,
    /// so the broker is left unchanged; it is read from the "dry" key.
    /// </summary>
    private readonly bool _dry;

    private readonly IJsonObjectConverter<RabbitMqDefinition> _definitionObjectConverter;
    private readonly IRmqConnectionProvider _connectionProvider;
    private readonly RabbitMqManagementClient _managementClient;
    /// <summary>
    /// Kept so Run can print it with the password masked.
    /// </summary>
    private readonly string _rmqConnectionString;

    public MigrationRunner()
    {
        string? env = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");

        // Later sources override earlier ones, so environment variables win over both YAML files,
        // and the environment-specific file wins over appsettings.yml.
        _configuration = new ConfigurationBuilder()
            .AddYamlFile("appsettings.yml", false, false)
            .AddYamlFile($"appsettings.{env}.yml", true, false)
            .AddEnvironmentVariables()
            .Build();
        
        _quiet = _configuration.GetValue<bool>("noQuestions");
        _dry = _configuration.GetValue<bool>("dry");
        
        // Snake-case naming maps properties such as RoutingKey, DestinationType and AutoDelete to
        // JSON keys like routing_key, destination_type and auto_delete in definition.json.
        var jsonSerializerSettings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver
            {
                NamingStrategy = new SnakeCaseNamingStrategy()
            }
        };

        _definitionObjectConverter = new JsonObjectConverter<RabbitMqDefinition>(jsonSerializerSettings);
        _rmqConnectionString = _configuration["rmqProvider:connectionString"];
        // Checked here so that a missing "rmqProvider:connectionString" fails at startup rather
        // than later, when Run masks it or connects.
        if(string.IsNullOrWhiteSpace(_rmqConnectionString)) throw new ArgumentException("Invalid rmq connection string value");

        _connectionProvider = new RmqConnectionProvider(new OptionsWrapper<RmqConnectionProviderOptions>(new RmqConnectionProviderOptions
                                                                                                         {
                                                                                                             ConnectionString =
                                                                                                                 _rmqConnectionString,
                                                                                                         }));

        // Colon-separated keys address nested sections, so management:baseUri is baseUri under
        // management; all three values go to the management client constructor, which checks them.
        var apiUri = _configuration.GetValue<string>("management:baseUri");
        var login = _configuration.GetValue<string>("management:login");
        var password = _configuration.GetValue<string>("management:password");
        _managementClient = new RabbitMqManagementClient(apiUri, login, password);
    }

    public async Task Run()
    {
        Console.WriteLine("Applying RMQ definitions...");
        string maskedConnectionString = Regex.Replace(_rmqConnectionString, ":[^:@/]*@", ":***@");
        Console.WriteLine($"Using connection string: `{maskedConnectionString}`.");

        if (!File.Exists("definition.json")) throw new ArgumentException("Missing definition.json file");
        string migrationJson = File.ReadAllText("definition.json");
        RabbitMqDefinition definition = _definitionObjectConverter.Deserialize(migrationJson);

        // Snapshots of the broker; every later set is derived from these three reads and the
        // definition, with no further reads before applying.
        IReadOnlyCollection<Queue> currentQueues     = await _managementClient.GetAllQueues();
        IReadOnlyCollection<Binding> currentBindings = await _managementClient.GetAllBindings();
        // Built-in exchanges and the nameless default exchange are dropped so they are never
        // scheduled for deletion; validation accepts built-in exchanges as binding ends.
        IReadOnlyCollection<Exchange> currentExchanges = (await _managementClient.GetAllExchanges())
                                                        .Where(o => !_builtInExchange.IsMatch(o.Name))
                                                        .Where(o => !string.IsNullOrWhiteSpace(o.Name))
                                                        .ToImmutableArray();
        // Bindings with an empty source come from the default exchange, which the broker binds to
        // every queue. Dropping them keeps them out of the delete set and out of validation.
        currentBindings = currentBindings.Where(o => !string.IsNullOrWhiteSpace(o.Source)).ToImmutableArray();

        // Comparers match queues and exchanges on name and the durable and auto-delete flags (and
        // an exchange's type), and bindings on both ends and the routing key, so an item that
        // exists with different flags counts as both missing and extra: it is deleted and then
        // declared again.
        var queuesToBeAdded = definition.Queues.Except(currentQueues, new QueueComparer()).ToImmutableArray();
        var exchangesToBeAdded = definition.Exchanges.Except(currentExchanges, new ExchangeComparer()).ToImmutableArray();
        // Deleting a queue or exchange that is declared again drops its bindings, so those count as
        // missing too.
        var bindingsToBeAdded = definition.Bindings
                                          .Except(currentBindings.Where(o => !queuesToBeAdded.Any(q => q.Name == o.Destination)
                                                                             && !exchangesToBeAdded.Any(e => e.Name == o.Source || e.Name == o.Destination)),
                                                  new BindingComparer())
                                          .ToImmutableArray();

        // Exclusive queues belong to a client connection. They, the bindings leading to them and
        // the exchanges those bindings start from are kept out of the delete sets, but they remain
        // in the result sets used for validation.
        var queuesToIgnore = currentQueues.Where(x => x.Exclusive).ToImmutableArray();
        var bindingsToIgnore = currentBindings.Where(x => queuesToIgnore.Any(queue => x.Destination.Equals(queue.Name))).ToImmutableArray();
        var exchangesToIgnore = currentExchanges.Where(x => bindingsToIgnore.Any(binding => x.Name.Equals(binding.Source))).ToImmutableArray();
        
        // This set also holds any queue whose durable or auto-delete flag differs from the
        // definition, because the comparer treats it as a different queue.
        ImmutableArray<Queue> queuesToBeDeleted = currentQueues
                                                 .Except(definition.Queues, new QueueComparer())
                                                 .Except(queuesToIgnore)
                                                 .ToImmutableArray();
        
        ImmutableArray<Exchange> exchangesToBeDeleted = currentExchanges
                                                       .Except(definition.Exchanges, new ExchangeComparer())
                                                       .Except(exchangesToIgnore)
                                                       .ToImmutableArray();

        // Because the comparer includes the routing key, a binding whose key changed in the
        // definition lands here, and the binding with the new key is in bindingsToBeAdded.
        ImmutableArray<Binding> bindingsToBeDeleted = currentBindings
                                                     .Except(definition.Bindings, new BindingComparer())
                                                     .Except(bindingsToIgnore)
                                                     .ToImmutableArray();

        // The result sets project the broker after applying and are used only for validation.
        // Example: queue "orders" is non-durable on the broker and durable in the definition, so
        // it is in both queuesToBeAdded and queuesToBeDeleted. The union holds both versions, and
        // the Except removes the non-durable one, leaving only the durable queue.
        ImmutableArray<Binding> resultBindings = currentBindings
                                                .Union(bindingsToBeAdded)
                                                .Except(bindingsToBeDeleted, new BindingComparer())
                                                .ToImmutableArray();

        ImmutableArray<Queue> resultQueues = currentQueues
                                            .Union(queuesToBeAdded)
                                            .Except(queuesToBeDeleted, new QueueComparer())
                                            .ToImmutableArray();

        ImmutableArray<Exchange> resultExchanges = currentExchanges
                                                  .Union(exchangesToBeAdded)
                                                  .Except(exchangesToBeDeleted, new ExchangeComparer())
                                                  .ToImmutableArray();
        
        // This throws before the prompt and before any broker call, so an inconsistent definition
        // leaves the broker untouched.
        ValidateAndThrowIfInvalid(resultBindings, resultQueues, resultExchanges);

        if (!_quiet)
        {
            Console.Write("Press <ENTER> to apply definition, any other to exit: ");
            // Any key other than Enter ends Run without changes. With redirected input
            // Console.ReadKey throws, so unattended runs need noQuestions set.
            var key = Console.ReadKey();
            Console.WriteLine();
            if (key.Key != ConsoleKey.Enter) return;
        }
        
        // Checked after the prompt, so a dry run still prints the masked connection string,
        // validation errors and warnings, but never connects over AMQP.
        if (_dry)
        {
            Console.Write("Migrator is in dry mode. Done");
            return;
        }

        // The connection and channel are disposed when Run leaves, including when a broker call
        // throws midway; steps already done are not rolled back.
        using var connection = _connectionProvider.GetConnection();
        using var channel = connection.CreateModel();
        
        // Bindings are removed first, while their queues and exchanges still exist. A
        // DestinationType other than "exchange" or "queue" is skipped here and in the add loop.
        foreach (Binding binding in bindingsToBeDeleted)
        {
            switch (binding.DestinationType)
            {
                case "exchange":
                    channel.ExchangeUnbind(binding.Destination, binding.Source, binding.RoutingKey);
                    break;
                case "queue":
                    channel.QueueUnbind(binding.Destination, binding.Source, binding.RoutingKey);
                    break;
            }
        }

        // Deletions run before declarations because the broker refuses to redeclare an existing
        // name with different flags. Deleting first lets a changed queue or exchange be recreated.
        foreach (Queue queue in queuesToBeDeleted)
        {
            // With both flags false the queue is deleted even if it has consumers or holds
            // messages; those messages are lost.
            channel.QueueDelete(queue.Name, false, false);
        }

        foreach (Exchange exchange in exchangesToBeDeleted)
        {
            channel.ExchangeDelete(exchange.Name);
        }
        
        foreach (Queue queue in queuesToBeAdded)
        {
            // The exclusive argument is always false, so declared queues are never exclusive.
            channel.QueueDeclare(queue.Name, queue.Durable, false, queue.AutoDelete);
        }

        foreach (Exchange exchange in exchangesToBeAdded)
        {
            channel.ExchangeDeclare(exchange.Name, exchange.Type, exchange.Durable, exchange.AutoDelete);
        }

        // Bindings are added last, once both ends exist. This includes bindings that were dropped
        // along with redeclared queues and exchanges.
        foreach (Binding binding in bindingsToBeAdded)
        {
            switch (binding.DestinationType)
            {
                case "exchange":
                    channel.ExchangeBind(binding.Destination, binding.Source, binding.RoutingKey);
                    break;
                case "queue":
                    channel.QueueBind(binding.Destination, binding.Source, binding.RoutingKey);
                    break;
            }
        }
        Console.WriteLine("Definition applied");
    }    
    
    /// <summary>
    /// Throws on the first binding whose source exchange or destination is missing from the result
    /// and is not a built-in exchange;
    /// queues and exchanges with no binding only produce a warning.
    /// </summary>
    private void ValidateAndThrowIfInvalid(ImmutableArray<Binding> resultBindings, ImmutableArray<Queue> resultQueues, ImmutableArray<Exchange> resultExchanges)
    {
        foreach (Binding binding in resultBindings)
        {
            switch (binding.DestinationType)
            {
                // A queue binding needs its destination among the result queues; the built-in
                // pattern is accepted only for exchange names.
                case "queue" when !resultQueues.Any(o => o.Name == binding.Destination):
                    throw new ArgumentException($"Destination queue is not defined for queue binding {binding.Source} -> {binding.Destination}");
                case "queue":
                    // continue moves on to the next binding; the source may be a result exchange
                    // or any name matching the built-in pattern.
                    if (resultExchanges.Any(o => o.Name == binding.Source) || _builtInExchange.IsMatch(binding.Source)) continue;
                    throw new ArgumentException($"Source exchange is not defined for queue binding {binding.Source} -> {binding.Destination}");
                case "exchange" when !resultExchanges.Any(o => o.Name == binding.Destination) && !_builtInExchange.IsMatch(binding.Destination):
                    throw new ArgumentException($"Destination exchange is not defined for exchange binding {binding.Source} -> {binding.Destination}");
                case "exchange":
                    if (resultExchanges.Any(o => o.Name == binding.Source) || _builtInExchange.IsMatch(binding.Source)) continue;
                    throw new ArgumentException($"Source exchange is not defined for exchange binding {binding.Source} -> {binding.Destination}");
            }
        }

        // Warnings are only printed and never stop Run.
        foreach (Queue queue in resultQueues)
        {
            if (!resultBindings.Any(o => o.DestinationType == "queue" && o.Destination == queue.Name)) Console.WriteLine($"Warning: There is no binding for queue {queue.Name}");
        }

        foreach (Exchange exchange in resultExchanges)
        {
            // An exchange counts as used if it is the source of a queue binding, or either end of
            // an exchange binding.
            bool hasQueueBinding = resultBindings.Any(o => o.DestinationType == "queue" && o.Source == exchange.Name);
            bool hasExchangeBinding = resultBindings.Any(o => o.DestinationType == "exchange" && (o.Destination == exchange.Name || o.Source == exchange.Name));
            if (!hasQueueBinding && !hasExchangeBinding) Console.WriteLine($"Warning: There is no binding for exchange {exchange.Name}");
        }
    }
}
