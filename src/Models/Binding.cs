namespace Core.RabbitMqTransport.Migrations.Models;
using System.Collections.Generic;

/// <summary>
/// Binding as reported by the management API and as written in definition.json; DestinationType is
/// "queue" or "exchange".
/// </summary>
public class Binding
{
    public string Source          { get; set; }
    public string Destination     { get; set; }
    public string RoutingKey      { get; set; }
    public string DestinationType { get; set; }
}

public class BindingComparer : IEqualityComparer<Binding>
{
    public bool Equals(Binding? x, Binding? y)
    {
        // The routing key is part of what a binding is, so bindings differing only in it are two.
        return  x!.Source == y!.Source && x.Destination == y.Destination && x.DestinationType == y.DestinationType && x.RoutingKey == y.RoutingKey;
    }

    public int GetHashCode(Binding? obj)
    {
        // Hashing ignores case while Equals is case-sensitive; equal items still hash alike.
        return StringComparer.InvariantCultureIgnoreCase.GetHashCode(obj!.Source + obj.Destination + obj.DestinationType);
    }
}
