// Stand-in for uSync.BackOffice: handler sets, handlers over the site's entity types, the SignalR
// progress hub, folder helpers and the uSync tree, written from the add-on's calls.
using System.Globalization;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Options;

using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Composing;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Trees;
using Umbraco.Cms.Web.BackOffice.Trees;
using Umbraco.Cms.Web.Common.Attributes;
using Umbraco.Cms.Web.Common.Site;

using uSync.BackOffice.Configuration;
using uSync.BackOffice.SyncHandlers.Models;
using uSync.Expansions.Core;

namespace uSync.BackOffice.Configuration
{
    public class HandlerSettings
    {
        public string Group { get; set; }
    }

    /// <summary>A named set of handlers: those switched off, and per-handler settings.</summary>
    public class uSyncHandlerSetSettings
    {
        public string[] DisabledHandlers { get; set; } = [];

        public Dictionary<string, HandlerSettings> Handlers { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }
}

namespace uSync.BackOffice.Models
{
    public interface ISyncAddOn
    {
    }
}

namespace uSync.BackOffice.Hubs
{
    public class SyncHub : Hub
    {
    }

    /// <summary>Sends progress to one browser connection of the SyncHub.</summary>
    public class HubClientService
    {
        private readonly IHubContext<SyncHub> _hubContext;
        private readonly string _clientId;

        public HubClientService(IHubContext<SyncHub> hubContext, string clientId)
        {
            _hubContext = hubContext;
            _clientId = clientId;
        }

        public SyncCallbacks Callbacks() => new() { Update = PostUpdate };

        public void PostUpdate(string message, int count, int total)
        {
            if (!string.IsNullOrEmpty(_clientId))
                _hubContext.Clients.Client(_clientId).SendAsync("Update", new { message, count, total });
        }
    }
}

namespace uSync.BackOffice.SyncHandlers
{
    public enum HandlerActions
    {
        Export,
    }

    /// <summary>A handler for one entity type that the site holds.</summary>
    public class SyncHandler
    {
        public SyncHandler(string entityType, int priority)
        {
            EntityType = entityType;
            Priority = priority;
            Name = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(entityType.Replace('-', ' '));
            Alias = Name.Replace(" ", "") + "Handler";
            Group = entityType is "document" or "media" ? "Content" : "Settings";
        }

        public string Name { get; }

        public string Alias { get; }

        public string EntityType { get; }

        public string Icon => "icon-" + EntityType;

        public int Priority { get; }

        public string Group { get; }
    }

    public class SyncHandlerService
    {
        private readonly SiteData _site;
        private readonly IOptionsMonitor<uSyncHandlerSetSettings> _sets;

        public SyncHandlerService(SiteData site, IOptionsMonitor<uSyncHandlerSetSettings> sets)
        {
            _site = site;
            _sets = sets;
        }

        /// <summary>The set's handlers less its disabled ones; group "All" keeps every group.</summary>
        public IEnumerable<HandlerConfigPair> GetHandlers(string set, string group, HandlerActions action)
        {
            var settings = _sets.Get(set);
            // Handlers here are made from the non-container entity types that the site data holds,
            // with their order as priority, not discovered as handler classes as in uSync.
            return SiteData.Trees.Values.SelectMany(x => x.Types)
                .Where(x => !x.EndsWith("-container") && _site.Items.Any(item => item.Type == x))
                .Select((x, index) => new SyncHandler(x, index))
                .Where(x => !settings.DisabledHandlers.Contains(x.Alias, StringComparer.OrdinalIgnoreCase))
                .Select(x => new HandlerConfigPair(x, settings.Handlers.GetValueOrDefault(x.Alias)))
                .Where(x => group == "All" || x.GetConfigGroup() == group);
        }
    }
}

namespace uSync.BackOffice.SyncHandlers.Models
{
    public class HandlerConfigPair
    {
        public HandlerConfigPair(SyncHandler handler, HandlerSettings settings)
        {
            Handler = handler;
            Settings = settings;
        }

        public SyncHandler Handler { get; }

        public HandlerSettings Settings { get; }

        /// <summary>The group that the set's settings give the handler, else its own.</summary>
        public string GetConfigGroup() => string.IsNullOrWhiteSpace(Settings?.Group) ? Handler.Group : Settings.Group;
    }
}

namespace uSync.BackOffice.Services
{
    public class SyncFileService
    {
        public void CreateFolder(string folder) => Directory.CreateDirectory(folder);

        public IEnumerable<string> GetFiles(string folder, string pattern)
            => Directory.Exists(folder) ? Directory.GetFiles(folder, pattern) : [];

        public void CleanFolder(string folder)
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }
}

namespace uSync.BackOffice.Expansions
{
    /// <summary>A node of the uSync tree that an add-on supplies.</summary>
    public interface ISyncTreeNode : IDiscoverable
    {
        bool Disabled { get; }

        int Weight { get; }

        string Id { get; }

        string TreeAlias { get; }

        string Alias { get; }

        string Title { get; }

        string Icon { get; }

        IEnumerable<uSyncTreeNode> GetChildNodes(string id, FormCollection queryStrings);

        ActionResult<MenuItemCollection> GetMenuItems(string id, FormCollection queryStrings);
    }

    public class uSyncTreeNode : TreeNode
    {
        public uSyncTreeNode(string nodeId, string parentId) : base(nodeId, parentId, null, null)
        {
        }
    }

    /// <summary>The uSync tree in the settings section: one node for each ISyncTreeNode.</summary>
    [Tree(Constants.Applications.Settings, "uSync")]
    [PluginController("uSync")]
    public class uSyncTreeController : TreeController
    {
        private readonly IEnumerable<ISyncTreeNode> _nodes;

        public uSyncTreeController(IEnumerable<ISyncTreeNode> nodes, ILocalizedTextService localizedTextService, UmbracoApiControllerTypeCollection umbracoApiControllerTypeCollection, IEventAggregator eventAggregator)
            : base(localizedTextService, umbracoApiControllerTypeCollection, eventAggregator)
            => _nodes = nodes;

        protected override ActionResult<TreeNodeCollection> GetTreeNodes(string id, FormCollection queryStrings)
            => new TreeNodeCollection(id == Constants.System.RootString
                ? _nodes.OrderBy(x => x.Weight).Select(x => new uSyncTreeNode(x.Id, id)
                {
                    Name = x.Title,
                    Icon = x.Icon,
                    RoutePath = $"{Constants.Applications.Settings}/{x.TreeAlias}/{x.Alias}/{x.Id}",
                    AdditionalData = { ["disabled"] = x.Disabled },
                })
                : _nodes.Where(x => x.Id == id).SelectMany(x => x.GetChildNodes(id, queryStrings)));

        protected override ActionResult<MenuItemCollection> GetMenuForNode(string id, FormCollection queryStrings)
            => throw new NotSupportedException();
    }
}
