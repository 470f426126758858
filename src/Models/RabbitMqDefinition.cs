/*
 * Deserialized from definition.json; it lists the queues, exchanges and bindings the broker should
 * end up with.
 */
using Newtonsoft.Json;

namespace Core.RabbitMqTransport.Migrations.Models;

public class RabbitMqDefinition
{
    public Queue[] Queues { get; set; }

    public Exchange[] Exchanges { get; set; }

    public Binding[] Bindings { get; set; }
}
