namespace Core.Serialization;

public interface IJsonObjectConverter<T>
{
    T Deserialize(string json);
}
