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
                             [B("billing.in", "billing", key: "invoice.*"), B("billing.in", "log.all", "exchange", "#"), B("log.all", "log"),
                              B("amq.topic", "billing", key: "news.#"), B("amq.direct", "amq.fanout", "exchange", "log")]));

        Assert.Equal(["binding amq.direct -> exchange amq.fanout 'log'",
                      "binding amq.topic -> queue billing 'news.#'",
                      "binding billing.in -> exchange log.all '#'",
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
        string[] state = await State();
        Assert.Contains("binding shop -> queue orders 'order.created'", state);
        Assert.Contains("binding shop -> queue orders 'order.paid'", state);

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

    [Fact]
    public async Task Run_ThrowsOnBindingsToUndefinedQueuesOrExchanges_AndLeavesTheBrokerAsItWas()
    {
        await Run(Definition([Q("stock")], [E("warehouse")], [B("warehouse", "stock")]));
        string[] before = await State();

        var error = await Assert.ThrowsAsync<ArgumentException>(() => Run(Definition([], [E("warehouse")], [B("warehouse", "missing")])));
        Assert.Equal("Destination queue is not defined for queue binding warehouse -> missing", error.Message);
        error = await Assert.ThrowsAsync<ArgumentException>(() => Run(Definition([Q("stock")], [], [B("nowhere", "stock")])));
        Assert.Equal("Source exchange is not defined for queue binding nowhere -> stock", error.Message);

        Assert.Equal(before, await State());
    }

    [Fact]
    public async Task Run_InDryModeFromAnEnvironmentFile_ChangesNothingUntilAVariableOverridesIt()
    {
        await Run(Definition([Q("stock")], [E("warehouse")], [B("warehouse", "stock")]));
        string[] before = await State();
        string changed = Definition([Q("stock")], [E("warehouse", "direct")], [B("warehouse", "stock", key: "new")]);
        string environmentFile = Path.Combine(AppContext.BaseDirectory, "appsettings.drytest.yml");
        File.WriteAllText(environmentFile, "dry: true\n");
        try
        {
            await Run(changed, "ASPNETCORE_ENVIRONMENT=drytest");
            Assert.Equal(before, await State());

            await Run(changed, "ASPNETCORE_ENVIRONMENT=drytest", "dry=false");
            Assert.Equal(["binding warehouse -> queue stock 'new'", "exchange warehouse direct", "queue stock durable=True"], await State());
        }
        finally
        {
            File.Delete(environmentFile);
        }
    }

    [Fact]
    public async Task Run_FailsOnABlankConnectionStringOrAMissingDefinition()
    {
        string definition = Definition([Q("stock")], [], []);
        var error = await Assert.ThrowsAsync<ArgumentException>(() => Run(definition, "rmqProvider__connectionString= "));
        Assert.Equal("Invalid rmq connection string value", error.Message);

        error = await Assert.ThrowsAsync<ArgumentException>(() => Run(null));
        Assert.Equal("Missing definition.json file", error.Message);
    }

    [Fact]
    public async Task Run_FailsOnABlankLoginOrAWrongPassword_AndLeavesTheBrokerAsItWas()
    {
        await Run(Definition([Q("stock")], [E("warehouse")], [B("warehouse", "stock")]));
        string[] before = await State();
        string definition = Definition([Q("other")], [], []);

        var error = await Assert.ThrowsAsync<ArgumentException>(() => Run(definition, "management__login= "));
        Assert.Equal("login", error.ParamName);
        var httpError = await Assert.ThrowsAsync<HttpRequestException>(() => Run(definition, "management__password=wrong"));
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, httpError.StatusCode);

        Assert.Equal(before, await State());
    }

    [Fact]
    public async Task Run_KeepsExclusiveQueuesWithTheirBindings_AndRedeclaresAQueueWhoseDurableFlagChanged()
    {
        string definition = Definition([Q("stock")], [E("warehouse")], [B("warehouse", "stock")]);
        await Run(definition);
        using IConnection connection = Connect();
        using IModel channel = connection.CreateModel();
        channel.QueueDelete("stock");
        channel.QueueDeclare("stock", false, false, false);
        channel.QueueBind("stock", "warehouse", "");
        channel.QueueDeclare("private", false, true, false);
        channel.ExchangeDeclare("private.exchange", "fanout");
        channel.QueueBind("private", "private.exchange", "");

        await Run(definition);

        Assert.Equal(["binding private.exchange -> queue private ''",
                      "binding warehouse -> queue stock ''",
                      "exchange private.exchange fanout",
                      "exchange warehouse topic",
                      "queue private durable=False",
                      "queue stock durable=True"],
                     await State());
    }
}
