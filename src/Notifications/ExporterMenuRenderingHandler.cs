using Microsoft.Extensions.Options;

using uSync.Exporter.Options;

using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Actions;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Models.Trees;
using Umbraco.Cms.Core.Notifications;
using Umbraco.Cms.Core.Routing;
using Umbraco.Cms.Core.Services;
using Umbraco.Extensions;

namespace uSync.Exporter.Notifications;

public class ExporterMenuRenderingHandler : INotificationHandler<MenuRenderingNotification>
{
    private readonly IEntityService _entityService;
    private readonly ILocalizedTextService _textService;
    private readonly UriUtility _uriUtility;
    private readonly uSyncExporterOptions _options;
    private Guid[] containerTypes = [Constants.ObjectTypes.MediaTypeContainer, Constants.ObjectTypes.DataTypeContainer, Constants.ObjectTypes.DocumentTypeContainer];

    private string[] settingTrees = ["mediaTypes", "memberTypes", "dataTypes", "contentBlueprints", "documentTypes"];
    private string[] contentTrees = ["content", "media"];

    private string[] blockedTrees = ["usync", "uSyncPublisher"];

    public ExporterMenuRenderingHandler(
        IEntityService entityService,
        ILocalizedTextService textService,
        UriUtility uriUtility,
        IOptions<uSyncExporterOptions> options
        )
    {
        _entityService = entityService;
        _textService = textService;
        _uriUtility = uriUtility;
        _options = options.Value;

    }

    /// <summary>
    /// Content and media trees get only the export item at their root. Every other tree gets import
    /// at root, folder export on container nodes, or an export item next to the built-in export.
    /// </summary>
    public void Handle(MenuRenderingNotification notification)
    {
        // Only Enabled is checked here; Disabled is not, so the export entries still appear when
        // Disabled alone is set.
        if (_options.Enabled is false) return;
        // The add-on's own trees never get these menu items.
        if (blockedTrees.InvariantContains(notification.TreeAlias)) return;

        if (contentTrees.Contains(notification.TreeAlias))
        {
            if (notification.NodeId == Constants.System.RootString)
            {
                var index = notification.Menu.Items.FindIndex(x => x.Alias == ActionSort.ActionAlias);
                // Placed straight after the sort action, or at the end when there is no sort item.
                index = (index == -1) ? notification.Menu.Items.Count : index + 1;

                // You should avoid inserting at the end if you can as the umb menu has an 'about' item added 
                // to the end with other things being inserted before it. 
                notification.Menu.Items.Insert(index, GetExportItem());
            }

            // Content and media trees stop here, so their non-root nodes get no item from this
            // handler and import is never offered on them.
            return;

        }
        else
        {
            // Every path below is skipped when import is off, including the export items on
            // settings trees, not just the import entry.
            if (_options.ImportIsDisabled()) return;
        }

        if (notification.NodeId == Constants.System.RootString)
        {
            var index = notification.Menu.Items.FindIndex(x => x.Alias == ActionRefreshNode.ActionAlias);
            // Unlike the sort case, this inserts before refresh rather than after it, so refresh
            // stays last.
            index = index == -1 ? notification.Menu.Items.Count : index;

            var importItem = new MenuItem("usyncimport", _textService.Localize("usyncexport", "importMenu"))
            {
                Icon = "icon-merge",
                UseLegacyIcon = false,
                SeparatorBefore = true,
                OpensDialog = true
            };

            // The client dispatches to this function name when the item is clicked, so it must
            // match the client script.
            importItem.AdditionalData["jsAction"] = "uSyncExportManager.openImportDialog";

            notification.Menu.Items.Insert(index, importItem);

            return;
        }

        // Node ids that are not integers skip the folder check and fall through to the plain
        // export item.
        if (int.TryParse(notification.NodeId, out var nodeId))
        {
            var entity = _entityService.Get(nodeId);
            // Only media type, data type and document type folders get a folder export; other
            // entities get the normal export item.
            if (entity is not null && containerTypes.Contains(entity.NodeObjectType))
            {
                var menuItem = new MenuItem("usyncgroupExport", _textService.Localize("usyncexport", "exportFolder"))
                {
                    Icon = "icon-split",
                    UseLegacyIcon = false,
                    SeparatorBefore = true
                };

                // The dialog path includes the tree alias, so each tree needs its own
                // groupdialog.html under that folder.
                var view = _uriUtility.ToAbsolute($"{uSyncExporter.PluginFolder}/{notification.TreeAlias}/groupdialog.html");

                menuItem.LaunchDialogView(view, _textService.Localize("usyncexport", "exportGroup"));

                notification.Menu.Items.Add(menuItem);

                return;
            }
        }

        // we add the actions in directly after the export action as it creates a little group of 
        // export actions. You could add after the delete action which mean all the export items
        // would require a separator before them but does leave a neater menu (but it seperated a group
        // of actions out from all the others)
        // Or you could add right at the end after reload, but that puts the export group right at the bottom of the menu

        var ourMenuItem = GetExportItem();

        var existing = notification.Menu.Items.Where(x => x.Alias == ActionExport.ActionAlias).FirstOrDefault();
        if (existing is not null)
        {
            notification.Menu.Items.Insert(
                notification.Menu.Items.IndexOf(existing) + 1,
                ourMenuItem);
        }
        else
        {
            notification.Menu.Items.Add(ourMenuItem);
        }
    }

    /// <summary>
    /// Builds a new item on every call, so it can be inserted into more than one menu without
    /// shared state.
    /// </summary>
    private MenuItem GetExportItem()
    {
        var menuItem = new MenuItem("usyncexport", _textService.Localize("usyncexport", "exportMenu"))
        {
            Icon = "icon-split",
            UseLegacyIcon = false,
            OpensDialog = true,
            SeparatorBefore = false
        };

        var url = _uriUtility.ToAbsolute($"{uSyncExporter.PluginFolder}/export.html");
        menuItem.LaunchDialogView(url, _textService.Localize("usyncexport", "exportHeading"));

        return menuItem;

    }
}
