/*
 * Supplies the Exporter dashboard entry in the uSync tree: fixed id, tree alias, dashboard alias,
 * title, icon and weight, with no child nodes and a null menu.
 */
using System.Collections.Generic;
using System.Linq;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using Umbraco.Cms.Core.Trees;

using uSync.BackOffice.Expansions;
using uSync.Expansions.Core.Licencing;

namespace uSync.Exporter;

public class uSyncExporterTreeNode : ISyncTreeNode
{
    private readonly LicenceManager _licenceManager;

    public uSyncExporterTreeNode(LicenceManager licenceManager)
        => _licenceManager = licenceManager;

    /// <summary>
    /// Disabled unless the licence manager accepts this app name and version. The asynchronous
    /// check runs again on every read and blocks on Result.
    /// </summary>
    public bool Disabled => !_licenceManager.IsValidAsync(uSyncExporter.AppName, uSyncExporter.VersionValue).Result;

    public int Weight => 10;

    public string Id => "uSyncExporter";

    public string TreeAlias => "uSyncExporter";

    public string Alias => "dashboard";

    public string Title => "Exporter";

    public string Icon => "icon-split";

    public IEnumerable<uSyncTreeNode> GetChildNodes(string id, FormCollection queryStrings)
        => Enumerable.Empty<uSyncTreeNode>();

    public ActionResult<MenuItemCollection> GetMenuItems(string id, FormCollection queryStrings)
    { return null; }
}
