using Microsoft.Extensions.Configuration;
using YamlDotNet.RepresentationModel;

namespace Core.Configuration.Yaml;

/// <summary>
/// Reads a YAML file into configuration: nested mappings become colon-joined keys, scalars their
/// values.
/// </summary>
public class YamlConfigurationProvider : FileConfigurationProvider
{
    public YamlConfigurationProvider(YamlConfigurationSource source) : base(source)
    {
    }

    public override void Load(Stream stream)
    {
        var data = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        var yaml = new YamlStream();
        yaml.Load(new StreamReader(stream));
        if (yaml.Documents.Count > 0) Visit(yaml.Documents[0].RootNode, null, data);
        Data = data;
    }

    private static void Visit(YamlNode node, string? prefix, IDictionary<string, string?> data)
    {
        switch (node)
        {
            case YamlMappingNode mapping:
                foreach (var (key, value) in mapping.Children)
                {
                    string name = ((YamlScalarNode)key).Value!;
                    Visit(value, prefix == null ? name : ConfigurationPath.Combine(prefix, name), data);
                }
                break;
            case YamlScalarNode scalar when prefix != null:
                data[prefix] = scalar.Value;
                break;
        }
    }
}
