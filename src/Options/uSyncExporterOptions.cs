using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace uSync.Exporter.Options
{
    /// <summary>
    /// Serialized with camelCase property names, so the browser client sees importDisabled,
    /// pageSize and so on.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class uSyncExporterOptions
    {
        /// <summary>
        ///  Turn off the exporter entirely (import/export)
        /// </summary>
        public bool Disabled { get; set; }

        /// <summary>
        ///  Is the exporter enabled
        /// </summary>
        public bool Enabled { get; set; } = true;

        /// <summary>
        ///  Import functions in the exporter are disabled
        /// </summary>
        public bool ImportDisabled { get; set; }

        /// <summary>
        ///  Import functions are enabled
        /// </summary>
        public bool ImportEnabled { get; set; } = true;

        /// <summary>
        /// Callers use this instead of reading the individual flags so every check agrees on the
        /// same combined rule.
        /// </summary>
        public bool ImportIsDisabled()
        {
            // Import counts as off if any one of the four flags says so, for example Enabled true
            // but ImportDisabled true still disables it. Both the positive and negative flag pairs
            // are honoured.
            return Disabled || !Enabled || ImportDisabled || !ImportEnabled;
        }

        /// <summary>
        ///  Should media items be exported by default 
        /// </summary>
        public bool IncludeMedia { get; set; } = true;

        /// <summary>
        ///  Include a copy of media files in the export 
        /// </summary>
        public bool IncludeFiles { get; set; }

        /// <summary>
        ///  Should linked pages (document and media) be included in the export
        /// </summary>
        public bool IncludeLinked { get; set; }

        /// <summary>
        ///  the maximum number of records that should be imported at a time 
        /// </summary>
        public int PageSize { get; set; } = 50;

        /// <summary>
        ///  folders to include in the export from wwwroot
        ///  
        ///  for example content folders for old media  
        /// </summary>
        public string AdditionalFolders { get; set; } = string.Empty;

        /// <summary>
        ///  exclusions from exported property data
        ///  
        ///  this removes stuff typically from Grid Fields that
        ///  is not really configuration we should be moving between environments
        /// </summary>
        public string Exclusions { get; set; } = "_ViewImports.cshtml";

        /// <summary>
        /// Empty by default, meaning no replacements are applied unless configured.
        /// </summary>
        public string Replacements { get; set; } = "";

        /// <summary>
        ///  Handlers you want to run against the exported data
        /// </summary>
        public string HandlerSet { get; set; } = uSyncExporter.ExporterHandlerSet;

        /// <summary>
        ///  When exporting do not create the main folder only sub-folders 
        /// </summary>
        public bool NoFolder { get; set; }

        /// <summary>
        /// Maximum request body size in bytes for file uploads (500MB default)
        /// </summary>
        public int MaxRequestBodySize { get; set; } = 500000000;
    }
}
