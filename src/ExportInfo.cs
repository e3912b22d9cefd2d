/*
 * Holds the export choices for one item. It carries the item's identity, name and type, plus flags
 * that add children, ancestors, dependencies, media, config, linked items and views to the export.
 * It is written to JSON in camelCase.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

using Umbraco.Cms.Core;

namespace uSync.Exporter;

[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class ExportInfo
{
    public string Id { get; set; }
    public Udi Udi { get; set; }

    public string Name { get; set; }
    public string NodeType { get; set; }

    public bool IncludeChildren { get; set; }
    public bool IncludeAncestors { get; set; }
    public bool IncludeDependencies { get; set; }
    public bool IncludeMedia { get; set; }
    public string EntityType { get; set; }

    public bool IncludeConfig { get; set; }
    public bool IncludeLinked { get; set; }
    public bool IncludeViews { get; set; }
}
