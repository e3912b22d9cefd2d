/*
 * A named group of exporter options, written to JSON with camelCase names such as group and
 * exporters.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace uSync.Exporter;

[JsonObject(NamingStrategyType = typeof(Newtonsoft.Json.Serialization.CamelCaseNamingStrategy))]
public class ExportGroup
{
    public ExportGroup(string group)
    {
        Group = group;
    }

    public string Group { get; set; }

    public IEnumerable<ExportOptions> Exporters { get; set; }
}
