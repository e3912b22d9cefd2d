/*
 * Describes one exporter entry for the user interface: its icon, name, type, entity type, picker
 * view and section. Flags mark separator entries and block containers, and the properties
 * serialize in camelCase.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace uSync.Exporter;

[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class ExportOptions
{
    public static string DefaultView = "views/common/infiniteeditors/treepicker/treepicker.html";
    public bool Seperator { get; set; }

    public string Icon { get; set; }
    public string Name { get; set; }

    public string Type { get; set; }
    public string EntityType { get; set; }
    public string View { get; set; }
    public string Section { get; set; }

    public bool BlockContainers { get; set; }
}
