/*
 * Registers an uSyncExporter tree and plugin controller with TreeUse.None. This gives the back
 * office a tree alias without showing a tree.
 */
using System;
using System.Net.Http.Formatting;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Trees;
using Umbraco.Cms.Web.BackOffice.Trees;
using Umbraco.Cms.Web.Common.Attributes;
using Umbraco.Cms.Web.Common.ModelBinders;

namespace uSync.Exporter;

[Tree("uSyncExporter", "uSyncExporter", TreeUse = TreeUse.None)]
[PluginController("uSyncExporter")]
public class uSyncExporterTreeController : TreeController
{
    public uSyncExporterTreeController(ILocalizedTextService localizedTextService, UmbracoApiControllerTypeCollection umbracoApiControllerTypeCollection, IEventAggregator eventAggregator)
        : base(localizedTextService, umbracoApiControllerTypeCollection, eventAggregator)
    { }

    /// <summary>
    /// Both overrides throw NotSupportedException, so any request for this tree's menu or nodes
    /// fails instead of returning an empty result.
    /// </summary>
    protected override ActionResult<MenuItemCollection> GetMenuForNode(string id, [ModelBinder(typeof(HttpQueryStringModelBinder))] FormCollection queryStrings)
    {
        // not used.
        throw new NotSupportedException();
    }

    protected override ActionResult<TreeNodeCollection> GetTreeNodes(string id, [ModelBinder(typeof(HttpQueryStringModelBinder))] FormCollection queryStrings)
    {
        // not used.
        throw new NotSupportedException();
    }
}
