/*
 * Queue carries a name and flags read from definition.json or the management API. QueueComparer
 * matches on name, durable and auto-delete only, so a difference in Exclusive never marks a queue
 * for redeclaring.
 */
namespace Core.RabbitMqTransport.Migrations.Models;
using System.Collections.Generic;

public class Queue
{
    public string Name { get; set; }
    
    public bool Durable { get; set; }
    
    public bool AutoDelete { get; set; }
    
    public bool Exclusive { get; set; }
}

public class QueueComparer : IEqualityComparer<Queue>
{
    public bool Equals(Queue? x, Queue? y)
    {
        return x!.Name == y!.Name && x.AutoDelete == y.AutoDelete && x.Durable == y.Durable;
    }

    public int GetHashCode(Queue? obj)
    {
        return StringComparer.InvariantCultureIgnoreCase.GetHashCode(obj!.Name + obj.AutoDelete + obj.Durable);
    }
}
