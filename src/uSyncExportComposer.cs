/*
 * Registers the exporter with Umbraco at startup, after the uSync expansions core composer has
 * run.
 */
using Umbraco.Cms.Core.Composing;
using Umbraco.Cms.Core.DependencyInjection;

using uSync.Expansions.Core;

namespace uSync.Exporter;

[ComposeAfter(typeof(uSyncExpansionsCoreComposer))]
public class uSyncExportComposer : IComposer
{
    public void Compose(IUmbracoBuilder builder) 
        => builder.AdduSyncExporter();
}
