using Newtonsoft.Json;

namespace Core.Serialization;

/// <summary>
/// Reads JSON into <typeparamref name="T"/> with Newtonsoft.Json and the given settings.
/// </summary>
public class JsonObjectConverter<T> : IJsonObjectConverter<T>
{
    private readonly JsonSerializerSettings _settings;

    public JsonObjectConverter(JsonSerializerSettings settings)
    {
        _settings = settings;
    }

    public T Deserialize(string json)
    {
        return JsonConvert.DeserializeObject<T>(json, _settings)!;
    }
}
