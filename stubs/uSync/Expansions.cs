// Stand-in for uSync.Expansions.Core: its composer and services, the pack request and response, the
// step progress, the item managers over the site data, the log and the licence check (which always
// refuses), written from the add-on's calls.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Composing;
using Umbraco.Cms.Core.DependencyInjection;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Hosting;
using Umbraco.Cms.Core.Notifications;
using Umbraco.Cms.Web.Common.ApplicationBuilder;
using Umbraco.Cms.Web.Common.Site;
using Umbraco.Extensions;

using uSync.BackOffice.Expansions;
using uSync.BackOffice.Hubs;
using uSync.BackOffice.Services;
using uSync.BackOffice.SyncHandlers;
using uSync.Core.Sync;
using uSync.Expansions.Core.ItemManagers;
using uSync.Expansions.Core.Licencing;
using uSync.Expansions.Core.Models;
using uSync.Expansions.Core.Queue.Models;
using uSync.Expansions.Core.Queue.Services;
using uSync.Expansions.Core.Services;

namespace uSync.Expansions.Core
{
    public interface ISyncExpansion
    {
    }

    public class uSyncExpansionsCoreComposer : IComposer
    {
        public void Compose(IUmbracoBuilder builder) => builder.AdduSyncCompleteCore();
    }

    public static class uSyncCompleteBuilderExtensions
    {
        public const string SyncHubPath = "/umbraco/SyncHub";

        public static bool IsRegistered(this IServiceCollection services, Type type)
            => services.Any(x => x.ServiceType == type);

        /// <summary>Adds the services the add-ons build on; a second call adds nothing.</summary>
        public static IUmbracoBuilder AdduSyncCompleteCore(this IUmbracoBuilder builder)
        {
            if (builder.Services.IsRegistered(typeof(CompleteManager))) return builder;

            foreach (var service in new[] { typeof(CompleteManager), typeof(LicenceManager), typeof(SyncHandlerService), typeof(SyncItemManagerCollection),
                typeof(SyncFileService), typeof(SyncItemService), typeof(SyncDependencyService), typeof(SyncPackService), typeof(SyncPackFileService) })
                builder.Services.AddSingleton(service);
            builder.Services.AddSingleton<ISyncLogEntryService, SyncLogEntryService>();
            foreach (var node in builder.TypeLoader.GetTypes<ISyncTreeNode>())
                builder.Services.AddTransient(typeof(ISyncTreeNode), node);

            builder.Services.AddSignalR();
            builder.Services.AddAuthorization(x => x.AddPolicy("TreeAccessuSync", policy => policy.RequireAuthenticatedUser()));
            builder.Services.Configure<UmbracoPipelineOptions>(x => x.AddFilter(new UmbracoPipelineFilter("uSync")
            {
                Endpoints = endpoints => endpoints.MapHub<SyncHub>(SyncHubPath),
            }));
            builder.AddNotificationHandler<ServerVariablesParsingNotification, SyncHubServerVariablesHandler>();
            return builder;
        }
    }

    public class SyncHubServerVariablesHandler : INotificationHandler<ServerVariablesParsingNotification>
    {
        public void Handle(ServerVariablesParsingNotification notification)
            => notification.ServerVariables["uSync"] = new Dictionary<string, object> { ["signalRHub"] = uSyncCompleteBuilderExtensions.SyncHubPath };
    }

    public class CompleteManager
    {
        public bool IsValid(string alias, string version) => false;
    }

    public class SyncCallbacks
    {
        public Action<string, int, int> Update { get; set; }
    }

    public class SyncPackOptions
    {
        public bool IncludeFiles { get; set; }

        public bool IncludeSystemFiles { get; set; }

        public bool IncludeMediaFiles { get; set; }

        public bool IncludeFileHash { get; set; }

        /// <summary>Site folders, such as "~/wwwroot/css".</summary>
        public List<string> Folders { get; set; } = [];

        public List<string> SystemFolders { get; set; } = ["~/Views"];

        /// <summary>File names left out of the pack.</summary>
        public List<string> SystemExclusions { get; set; } = [];

        /// <summary>"old=new" pairs, applied to text files.</summary>
        public IEnumerable<string> FileReplacements { get; set; } = [];
    }

    public class SyncPackRequest
    {
        public IEnumerable<SyncItem> Items { get; set; }

        public SyncPackOptions Options { get; set; }

        public Dictionary<string, object> AdditionalData { get; set; } = [];

        public string Folder { get; set; }

        public Guid RequestId { get; set; }

        public string User { get; set; }

        public string HandlerSet { get; set; }

        public int PageSize { get; set; }

        public int PageNumber { get; set; }

        [JsonIgnore]
        public SyncCallbacks Callbacks { get; set; }
    }

    public class SyncPackResponse
    {
        public bool Success { get; set; } = true;

        public string Message { get; set; }

        public bool AllPagesProcessed { get; set; }

        public bool ResetPaging { get; set; }

        public string NextFolder { get; set; }

        public IEnumerable<SyncItem> Items { get; set; }

        /// <summary>What a report found, or what an import did.</summary>
        public IEnumerable<JObject> Actions { get; set; }
    }
}

namespace uSync.Expansions.Core.Extensions
{
    public static class SyncCollectionExtensions
    {
        /// <summary>Adds the values to the list in place, then drops blanks and repeats.</summary>
        public static void MergeAndClean(this List<string> list, IEnumerable<string> values, bool ignoreCase)
        {
            var merged = list.Concat(values).Where(x => !string.IsNullOrWhiteSpace(x))
                .Distinct(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal).ToList();
            list.Clear();
            list.AddRange(merged);
        }

        public static T ValueOrDefault<T>(this IDictionary<string, object> values, string key, T defaultValue)
            => values.TryGetValue(key, out var value) && value is not null ? (T)Convert.ChangeType(value, typeof(T)) : defaultValue;
    }
}

namespace uSync.Expansions.Core.Models
{
    public class SyncStepBase
    {
        public SyncStepBase(string name, string icon = "icon-box")
        {
            Name = name;
            Icon = icon;
        }

        public string Name { get; }

        public string Icon { get; }
    }

    public class SyncStepsProgress
    {
        public IEnumerable<object> Steps { get; set; }

        public int Percent { get; set; }
    }

    public static class SyncStepProgressHelper
    {
        /// <summary>Steps before the index are complete, the one at it is running.</summary>
        public static SyncStepsProgress UpdateProgress(IEnumerable<SyncStepBase> steps, int stepIndex)
        {
            var list = steps.ToList();
            return new SyncStepsProgress
            {
                Steps = list.Select((x, i) => new { name = x.Name, icon = x.Icon, status = i < stepIndex ? "complete" : i == stepIndex ? "running" : "pending" }),
                Percent = Math.Min(100, stepIndex * 100 / list.Count),
            };
        }
    }

    public class SyncTreeItem
    {
        public string SectionAlias { get; set; }

        public string TreeAlias { get; set; }

        public string Id { get; set; }
    }
}

namespace uSync.Expansions.Core.ItemManagers
{
    public class SyncEntityInfo
    {
        public string SectionAlias { get; set; }

        public string TreeAlias { get; set; }

        public string PickerView { get; set; }

        public bool DoNotPickContainers { get; set; }
    }

    public class SyncEntity
    {
        public string Name { get; set; }

        public Udi Udi { get; set; }
    }

    /// <summary>Finds the items of one entity type in the site data.</summary>
    public class SyncItemManager
    {
        private readonly SiteData _site;
        private readonly string _entityType;

        public SyncItemManager(SiteData site, string entityType)
        {
            _site = site;
            _entityType = entityType;
        }

        public SyncEntityInfo GetSyncInfo(string entityType)
        {
            var tree = SiteData.TreeOf(entityType);
            return new SyncEntityInfo
            {
                SectionAlias = SiteData.Trees[tree].Section,
                TreeAlias = tree,
                PickerView = string.Empty,
                DoNotPickContainers = !SiteData.Trees[tree].Types.Any(x => x.EndsWith("-container")),
            };
        }

        /// <summary>Id "-1" is the tree's root, with the root udi; an unknown id gives null.</summary>
        public SyncEntity GetEntity(SyncTreeItem item)
        {
            if (item.Id == Constants.System.RootString)
                return new SyncEntity { Name = SiteData.TreeOf(_entityType), Udi = new GuidUdi(_entityType, Guid.Empty) };

            var found = int.TryParse(item.Id, out var id) ? _site.Get(id) : null;
            return found is null || SiteData.TreeOf(found.Type) != SiteData.TreeOf(_entityType)
                ? null
                : new SyncEntity { Name = found.Name, Udi = found.Udi };
        }
    }

    public class SyncItemManagerCollection
    {
        private readonly SiteData _site;

        public SyncItemManagerCollection(SiteData site) => _site = site;

        public SyncItemManager GetByEntityType(string entityType)
            => SiteData.TreeOf(entityType ?? string.Empty) is null ? null : new SyncItemManager(_site, entityType);
    }
}

namespace uSync.Expansions.Core.Licencing
{
    public class LicenceManager
    {
        public Task<bool> IsValidAsync(string name, Version version) => Task.FromResult(false);
    }
}

namespace uSync.Expansions.Core.Physical
{
    public class SyncPackFileOptions
    {
        /// <summary>Folders to copy or hash, each relative to the site or to RootFolder.</summary>
        public List<string> Folders { get; set; } = [];

        public List<string> Exclusions { get; set; } = [];

        public List<string> Replacements { get; set; } = [];

        public string RootFolder { get; set; }
    }
}

namespace uSync.Expansions.Core.Queue.Models
{
    public enum LogEntrtyStatus
    {
        Complete,
    }

    public class SyncLogEntry
    {
        public Guid ReferenceKey { get; set; }

        public string Name { get; set; }

        public string MessageType { get; set; }

        public LogEntrtyStatus Status { get; set; }

        public string User { get; set; }

        public string Message { get; set; }
    }
}

namespace uSync.Expansions.Core.Queue.Services
{
    public interface ISyncLogEntryService
    {
        void AddEntry(SyncLogEntry entry);
    }

    /// <summary>Appends each entry as a JSON line to uSync/log.json under the site's temp folder.</summary>
    public class SyncLogEntryService : ISyncLogEntryService
    {
        private readonly string _file;

        public SyncLogEntryService(IHostingEnvironment hostingEnvironment)
            => _file = Path.Combine(hostingEnvironment.LocalTempPath, "uSync", "log.json");

        public void AddEntry(SyncLogEntry entry)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file));
            File.AppendAllLines(_file, [JsonConvert.SerializeObject(entry)]);
        }
    }
}
