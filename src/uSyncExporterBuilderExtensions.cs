/*
 * Wires the exporter into Umbraco. It binds options from configuration, sets up a handler set with
 * defaults, and registers the exporter service and back-office notification handlers. It also adds
 * middleware for the exporter API and the back-office script and style bundle. The core setup runs
 * on every call. Once the exporter service is registered, further calls return before anything is
 * added twice.
 */
using System;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

using Umbraco.Cms.Core.DependencyInjection;
using Umbraco.Cms.Core.Manifest;
using Umbraco.Cms.Core.Notifications;
using Umbraco.Cms.Web.Common.ApplicationBuilder;

using uSync.BackOffice.Configuration;
using uSync.Exporter.Notifications;
using uSync.Exporter.Options;
using uSync.Exporter.Services;
using uSync.Expansions.Core;

namespace uSync.Exporter;

/// <summary>
///  Builder extensions to configure and setup the services for the uSync Exporter
/// </summary>
public static class uSyncExporterBuilderExtensions
{
    /// <summary>
    ///  Configure the uSync Exporter services.
    /// </summary>
    /// <param name="builder">Umbraco Builder object</param>
    /// <param name="defaultOptions">Optional default options configuration</param>
    public static IUmbracoBuilder AdduSyncExporter(this IUmbracoBuilder builder, Action<uSyncExporterOptions> defaultOptions = null)
    {
        builder.AdduSyncCompleteCore();

        if (builder.Services.IsRegistered(typeof(SyncExporterService))) return builder;

        // Binds the options from uSync:Exporter:Settings. Defaults passed in code are applied
        // after this binding, so they override matching config values.
        var baseOptions = builder.Services.AddOptions<uSyncExporterOptions>()
            .Bind(builder.Config.GetSection(uSyncExporter.Configuration.ExporterSettings));

        // Named options for the Exporter handler set, read from uSync:Exporter:Handlers.
        builder.Services.Configure<uSyncHandlerSetSettings>(
            uSyncExporter.ExporterHandlerSet,
            builder.Config.GetSection(uSyncExporter.Configuration.ExporterHandlerSettings));

        // PostConfigure runs after every Configure call, so these defaults only fill empty lists.
        // With no disabled handlers, PublishedContentHandler is disabled; with no handlers,
        // TemplateHandler is added in the Files group. Any configured entry replaces that list's
        // default completely.
        builder.Services
            .PostConfigure<uSyncHandlerSetSettings>(uSyncExporter.ExporterHandlerSet, (options) =>
            {
                // make sure default handlers are disabled 
                if (options.DisabledHandlers.Length == 0)
                    options.DisabledHandlers = ["PublishedContentHandler"];

                // make sure we export templates
                if (options.Handlers.Count == 0)
                    options.Handlers.Add("TemplateHandler", new HandlerSettings() { Group = "Files" });
            });

        if (defaultOptions != null)
            baseOptions.Configure(defaultOptions);

        // Data annotation checks run the first time the options value is resolved, not during this
        // setup.
        baseOptions.ValidateDataAnnotations();

        builder.Services.AddExporterRequestBuffer();

        // A singleton, so the whole application shares one service and one export root.
        builder.Services.AddSingleton<SyncExporterService>();

        builder.AddNotificationHandler<ServerVariablesParsingNotification, ExporterServerVariablesHandler>();
        builder.AddNotificationHandler<MenuRenderingNotification, ExporterMenuRenderingHandler>();
        builder.AddStaticExporterAssets();

        return builder;
    }

    /// <summary>
    /// Puts uSyncExporterUploadMiddleware ahead of Umbraco's pipeline only for paths under the
    /// exporter API segment, matched case-insensitively. Upload limits and buffering therefore
    /// touch no other requests.
    /// </summary>
    private static IServiceCollection AddExporterRequestBuffer(this IServiceCollection services)
    {
        services.Configure<UmbracoPipelineOptions>(options =>
        {
            options.AddFilter(new UmbracoPipelineFilter("uSyncComplete")
            {
                PrePipeline = (prePipeline) =>
                {
                    prePipeline.UseWhen(
                        (ctx) => ctx.Request.Path.StartsWithSegments(
                            "/umbraco/backoffice/usync/usyncnuexporterapi",
                            StringComparison.InvariantCultureIgnoreCase),
                        (ab) => ab.UseMiddleware<uSyncExporterUploadMiddleware>());
                }
            });
        });

        return services;
    }

    private static IUmbracoBuilder AddStaticExporterAssets(this IUmbracoBuilder builder)
    {
        // Adds the manifest filter only once, so the bundle is not listed twice.
        if (builder.ManifestFilters().Has<uSyncExporterAssetsManifestFilter>()) return builder;
        builder.ManifestFilters().Append<uSyncExporterAssetsManifestFilter>();
        return builder;
    }

    /// <summary>
    /// Adds a package manifest so the back office loads the exporter's scripts and stylesheet from
    /// the plugin folder as an independent bundle, versioned with the assembly.
    /// </summary>
    internal class uSyncExporterAssetsManifestFilter : IManifestFilter
    {
        public void Filter(System.Collections.Generic.List<PackageManifest> manifests)
        {
            manifests.Add(new PackageManifest
            {
                PackageName = "uSync " + uSyncExporter.AppName,
                BundleOptions = BundleOptions.Independent,
                Version = uSyncExporter.AppVersion,

                Scripts = [
                   $"{uSyncExporter.PluginFolder}/exporter.manager.js",
                   $"{uSyncExporter.PluginFolder}/exporter.service.js",
                   $"{uSyncExporter.PluginFolder}/import.controller.js",
                   $"{uSyncExporter.PluginFolder}/export.controller.js",

                    $"{uSyncExporter.PluginFolder}/backoffice/uSyncExporter/dashboard.controller.js",
                    $"{uSyncExporter.PluginFolder}/exportoverlay.controller.js",
                    $"{uSyncExporter.PluginFolder}/components/itemoptions.component.js"],
                Stylesheets = [
                    $"{uSyncExporter.PluginFolder}/usyncexporter.css",
                ]
            });
        }
    }
}
