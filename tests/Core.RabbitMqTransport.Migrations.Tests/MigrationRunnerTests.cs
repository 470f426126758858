using RabbitMQ.Client;
using Xunit;
using static Core.RabbitMqTransport.Migrations.Tests.Broker;

namespace Core.RabbitMqTransport.Migrations.Tests;

public class MigrationRunnerTests
{
    [Fact]
    public async Task Run_DeclaresTheDefinitionAndDeletesWhatItLacks()
    {
        using (IConnection connection = Connect())
        using (IModel channel = connection.CreateModel())
        {
            channel.QueueDeclare("extra", true, false, false);
            channel.ExchangeDeclare("extra.exchange", "direct", true);
        }

        await Run(Definition([Q("billing"), Q("log")],
                             [E("billing.in"), E("log.all", "fanout")],
                             [B("billing.in", "billing", key: "invoice.*"), B("billing.in", "log.all", "exchange", "#"), B("log.all", "log")]));

        Assert.Equal(["binding billing.in -> exchange log.all '#'",
                      "binding billing.in -> queue billing 'invoice.*'",
                      "binding log.all -> queue log ''",
                      "exchange billing.in topic",
                      "exchange log.all fanout",
                      "queue billing durable=True",
                      "queue log durable=True"],
                     await State());
    }
}
