using RabbitMQ.Client;

namespace Core.RabbitMqTransport;

public interface IRmqConnectionProvider
{
    IConnection GetConnection();
}
