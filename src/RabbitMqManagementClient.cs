/*
 * Reads the broker's current queues, exchanges and bindings over the RabbitMQ management HTTP API.
 * The constructor checks the base URI and credentials, builds one HttpClient that carries a Basic
 * authorization header, and prepares a snake-case JSON converter for each model array. Each Get
 * method sends a GET to a relative path, throws on a non-success status and deserializes the body.
 */
using System.Net.Http.Headers;
using System.Text;
using Core.Serialization;
using Core.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Core.RabbitMqTransport.Migrations;

using Models;

public class RabbitMqManagementClient
{
    private readonly HttpClient _httpClient;
    private readonly IJsonObjectConverter<Queue[]>    _queueConverter;
    private readonly IJsonObjectConverter<Binding[]>  _bindingConverter;
    private readonly IJsonObjectConverter<Exchange[]> _exchangeConverter;

    public RabbitMqManagementClient(string baseUri, string login, string password)
    {
        Check.NotNullOrWhiteSpace(baseUri, nameof(baseUri));
        Check.NotNullOrWhiteSpace(login, nameof(login));
        Check.NotNullOrWhiteSpace(password, nameof(password));
        
        var jsonSerializerSettings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver
            {
                NamingStrategy = new SnakeCaseNamingStrategy()
            }
        };

        // Relative paths such as "api/queues" resolve against BaseAddress, so a base URI with a
        // path must end in "/" or its last segment is replaced. The authorization header is sent
        // with every request.
        _httpClient = new HttpClient
        {
            BaseAddress = new Uri(baseUri),
            DefaultRequestHeaders =
            {
                Authorization = new AuthenticationHeaderValue("Basic", EncodeBasicCredentials(login, password))
            }
        };

        _queueConverter = new JsonObjectConverter<Queue[]>(jsonSerializerSettings);
        _bindingConverter = new JsonObjectConverter<Binding[]>(jsonSerializerSettings);
        _exchangeConverter = new JsonObjectConverter<Exchange[]>(jsonSerializerSettings);
    }

    public async Task<IReadOnlyCollection<Queue>> GetAllQueues()
    {
        using HttpResponseMessage response = await _httpClient.GetAsync("api/queues");
        // EnsureSuccessStatusCode throws HttpRequestException for any non-2xx reply, such as 401
        // for wrong credentials, which ends Run before any comparison.
        response.EnsureSuccessStatusCode();
        string json = await response.Content.ReadAsStringAsync();
        return _queueConverter.Deserialize(json); 
    }  
    
    public async Task<IReadOnlyCollection<Exchange>> GetAllExchanges()
    {
        using HttpResponseMessage response = await _httpClient.GetAsync("api/exchanges");
        response.EnsureSuccessStatusCode();
        string json = await response.Content.ReadAsStringAsync();
        return _exchangeConverter.Deserialize(json); 
    }
    
    public async Task<IReadOnlyCollection<Binding>> GetAllBindings()
    {
        using HttpResponseMessage response = await _httpClient.GetAsync("api/bindings");
        response.EnsureSuccessStatusCode();
        string json = await response.Content.ReadAsStringAsync();
        return _bindingConverter.Deserialize(json);
    }

    /// <summary>
    /// Basic credentials are the base64 of the UTF-8 bytes of "login:password"; for login "a" and
    /// password "b", "a:b" encodes to "YTpi".
    /// </summary>
    private static string EncodeBasicCredentials(string login, string password)
    {
        byte[] bytes = Encoding.UTF8.GetBytes($"{login}:{password}");
        return Convert.ToBase64String(bytes);
    }
}
