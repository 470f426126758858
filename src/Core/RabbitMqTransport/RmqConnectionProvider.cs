using Microsoft.Extensions.Options;
using RabbitMQ.Client;

namespace Core.RabbitMqTransport;

/// <summary>
/// Opens a new connection to the broker named by the options' AMQP URI on each call; the caller
/// disposes it.
/// </summary>
public class RmqConnectionProvider : IRmqConnectionProvider
{
    private readonly RmqConnectionProviderOptions _options;

    public RmqConnectionProvider(IOptions<RmqConnectionProviderOptions> options)
    {
        _options = options.Value;
    }

    public IConnection GetConnection()
    {
        var factory = new ConnectionFactory { Uri = new Uri(_options.ConnectionString) };
        return factory.CreateConnection();
    }
}
