/*
 * Passes exporter settings to the back office client when server variables are parsed, under an
 * "uSyncExporter" key: the plugin folder, the API base URL built from the controller's GetApi
 * action, and the import-disabled flag derived from the option flags.
 */
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Options;

using uSync.Exporter.Controllers;
using uSync.Exporter.Options;

using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Notifications;
using Umbraco.Extensions;

namespace uSync.Exporter.Notifications;

public class ExporterServerVariablesHandler : INotificationHandler<ServerVariablesParsingNotification>
{
    private readonly LinkGenerator _linkGenerator;
    private readonly uSyncExporterOptions _exporterOptions;

    public ExporterServerVariablesHandler(
        IOptions<uSyncExporterOptions> options,
        LinkGenerator linkGenerator)
    {
        _linkGenerator = linkGenerator;
        // IOptions gives one fixed value, so option changes after startup are not seen here.
        _exporterOptions = options.Value;
    }

    public void Handle(ServerVariablesParsingNotification notification)
    {
        var variables = notification.ServerVariables;

        // Add throws if another handler already added this key.
        variables.Add("uSyncExporter", new Dictionary<string, object>
        {
            { "exporterPluginPath", uSyncExporter.PluginFolder },
            { "exporterService", _linkGenerator.GetUmbracoApiServiceBaseUrl<uSyncNuExporterApiController>(controller => controller.GetApi()) },
            { "exporterDisableImport", _exporterOptions.ImportIsDisabled() }
        });
    }
}
