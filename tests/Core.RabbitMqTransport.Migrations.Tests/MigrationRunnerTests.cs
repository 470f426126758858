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

    [Fact]
    public async Task Run_TellsBindingsApartByRoutingKeyAndExchangesByType()
    {
        object[] queues = [Q("orders"), Q("audit")];
        await Run(Definition(queues,
                             [E("shop"), E("shop.audit", "fanout")],
                             [B("shop", "orders", key: "order.created"), B("shop", "orders", key: "order.paid"), B("shop.audit", "audit")]));
        Assert.Contains("binding shop -> queue orders 'order.created'", await State());
        Assert.Contains("binding shop -> queue orders 'order.paid'", await State());

        await Run(Definition(queues,
                             [E("shop"), E("shop.audit")],
                             [B("shop", "orders", key: "order.created"), B("shop", "orders", key: "order.*"), B("shop.audit", "audit")]));

        Assert.Equal(["binding shop -> queue orders 'order.*'",
                      "binding shop -> queue orders 'order.created'",
                      "binding shop.audit -> queue audit ''",
                      "exchange shop topic",
                      "exchange shop.audit topic",
                      "queue audit durable=True",
                      "queue orders durable=True"],
                     await State());
    }
}
