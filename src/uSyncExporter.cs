/*
 * The add-on's identity: name, alias, icon, sort order, trial period, and a version taken from the
 * first three parts of the assembly version. It also holds the pack file pattern and the
 * configuration keys.
 */
using System;

using uSync.BackOffice.Models;
using uSync.Expansions.Core;

namespace uSync.Exporter;

public class uSyncExporter : ISyncAddOn, ISyncExpansion
{
    public static string AppName = "Exporter";
    public static Version VersionValue = new(AppVersion);
    internal static string AppAlias = "exporter";

    public static string AppVersion => typeof(uSyncExporter).Assembly.GetName().Version.ToString(3);

    internal static string ExporterHandlerSet = "Exporter";

    internal const string ExportPackExtension = "usync";
    /// <summary>
    /// Matches pack files such as export.usync when a run folder is scanned.
    /// </summary>
    internal const string ExportPackFilePattern = $"*.{ExportPackExtension}";

    public string Name => AppName;

    public string Version => AppVersion;

    public string Alias => AppAlias;

    public string Icon => "icon-split";

    public string View => string.Empty;

    public string DisplayName => "Exporter";

    public int SortOrder => 10;

    public int TrialPeriod => 60;

    public const string PluginFolder = "/App_Plugins/uSyncExporter";

    internal static class Configuration
    {
        /// <summary>
        /// The keys become uSync:Exporter:Settings and uSync:Exporter:Handlers.
        /// </summary>
        private const string OptionsPrefix = "uSync:Exporter:";

        internal const string ExporterSettings = $"{OptionsPrefix}Settings";
        internal const string ExporterHandlerSettings = $"{OptionsPrefix}Handlers";
    }
}
