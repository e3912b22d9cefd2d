/*
 * Exporter settings in camelCase JSON: a version string and flags that include files, media and
 * linked items.
 */
using Newtonsoft.Json;

namespace uSync.Exporter;

[JsonObject(NamingStrategyType = typeof(Newtonsoft.Json.Serialization.CamelCaseNamingStrategy))]
public class ExporterSettings
{
    public string Version { get; set; }

    public bool IncludeFiles { get; set; }

    public bool IncludeMedia { get; set; }

    public bool IncludeLinked { get; set; }
}
