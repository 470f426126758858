namespace Core.RabbitMqTransport.Migrations.Models;
using System.Collections.Generic;

public class Exchange
{
    public string Name { get; set; }
    public string Type { get; set; }

    public bool Durable { get; set; }

    public bool AutoDelete { get; set; }
}

public class ExchangeComparer : IEqualityComparer<Exchange>
{
    /// <summary>
    /// Exchange type is compared, so changing only the type in the definition triggers a
    /// redeclare.
    /// </summary>
    public bool Equals(Exchange? x, Exchange? y)
    {
        return x!.Name == y!.Name && x.AutoDelete == y.AutoDelete && x.Durable == y.Durable && x.Type == y.Type;
    }

    public int GetHashCode(Exchange? obj)
    {
        return StringComparer.InvariantCultureIgnoreCase.GetHashCode(obj!.Name + obj.AutoDelete + obj.Durable);
    }
}
