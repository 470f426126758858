using Microsoft.Extensions.Configuration;

namespace Core.Configuration.Yaml;

public static class YamlConfigurationExtensions
{
    public static IConfigurationBuilder AddYamlFile(this IConfigurationBuilder builder, string path, bool optional, bool reloadOnChange)
    {
        return builder.Add(new YamlConfigurationSource
                           {
                               Path = path,
                               Optional = optional,
                               ReloadOnChange = reloadOnChange,
                           });
    }
}
