namespace Core.RabbitMqTransport;

public class RmqConnectionProviderOptions
{
    /// <summary>
    /// AMQP URI such as amqp://user:password@host:5672/vhost.
    /// </summary>
    public string ConnectionString { get; set; } = "";
}
