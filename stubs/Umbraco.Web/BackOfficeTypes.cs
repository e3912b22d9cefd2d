// Stand-in for Umbraco 13's web and back-office types (Umbraco.Web.Common, Umbraco.Web.BackOffice)
// that no registry serves: only the members that the add-on and this host call.
using System.Linq.Expressions;
using System.Reflection;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Routing;

using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Composing;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Trees;
using Umbraco.Cms.Web.Common.Attributes;

namespace Umbraco.Cms.Web.Common.Attributes
{
    /// <summary>Routes the controller under umbraco/backoffice/{AreaName}.</summary>
    public class PluginControllerAttribute : AreaAttribute
    {
        public PluginControllerAttribute(string areaName) : base(areaName) => AreaName = areaName;

        public string AreaName { get; }
    }
}

namespace Umbraco.Cms.Web.Common.ModelBinders
{
    public class HttpQueryStringModelBinder : IModelBinder
    {
        public Task BindModelAsync(ModelBindingContext bindingContext)
        {
            bindingContext.Result = ModelBindingResult.Success(
                new FormCollection(bindingContext.HttpContext.Request.Query.ToDictionary(x => x.Key, x => x.Value)));
            return Task.CompletedTask;
        }
    }
}

namespace Umbraco.Cms.Web.Common.ApplicationBuilder
{
    /// <summary>
    /// Only PrePipeline and Endpoints exist here; Umbraco's filter also has hooks around routing
    /// and after the pipeline.
    /// </summary>
    public class UmbracoPipelineFilter
    {
        public UmbracoPipelineFilter(string name) => Name = name;

        public string Name { get; }

        /// <summary>Runs before routing.</summary>
        public Action<IApplicationBuilder> PrePipeline { get; set; }

        public Action<IEndpointRouteBuilder> Endpoints { get; set; }
    }

    public class UmbracoPipelineOptions
    {
        public List<UmbracoPipelineFilter> PipelineFilters { get; } = [];

        public void AddFilter(UmbracoPipelineFilter filter) => PipelineFilters.Add(filter);
    }
}

namespace Umbraco.Cms.Web.BackOffice.Controllers
{
    /// <summary>Back-office API controllers: signed-in users only, complex parameters read from the JSON body.</summary>
    [Authorize]
    public abstract class UmbracoAuthorizedJsonController : ControllerBase
    {
    }
}

namespace Umbraco.Cms.Web.BackOffice.Trees
{
    [AttributeUsage(AttributeTargets.Class)]
    public class TreeAttribute : Attribute
    {
        public TreeAttribute(string sectionAlias, string treeAlias)
        {
            SectionAlias = sectionAlias;
            TreeAlias = treeAlias;
        }

        public string SectionAlias { get; }

        public string TreeAlias { get; }

        public TreeUse TreeUse { get; set; } = TreeUse.Main;
    }

    /// <summary>A tree the host finds by its TreeAttribute and asks for nodes.</summary>
    public abstract class TreeController : IDiscoverable
    {
        /// <summary>
        /// The arguments are dropped here; in Umbraco the base tree controller keeps them and is
        /// itself a routed back-office API controller, not a plain class.
        /// </summary>
        protected TreeController(ILocalizedTextService localizedTextService, UmbracoApiControllerTypeCollection umbracoApiControllerTypeCollection, IEventAggregator eventAggregator)
        {
        }

        protected internal abstract ActionResult<TreeNodeCollection> GetTreeNodes(string id, FormCollection queryStrings);

        protected internal abstract ActionResult<MenuItemCollection> GetMenuForNode(string id, FormCollection queryStrings);
    }
}

namespace Umbraco.Cms.Core.Actions
{
    public class ActionRefreshNode
    {
        public const string ActionAlias = "refreshNode";
    }

    public class ActionExport
    {
        public const string ActionAlias = "export";
    }
}

namespace Umbraco.Cms.Core.Notifications
{
    public class MenuRenderingNotification : INotification
    {
        public MenuRenderingNotification(string nodeId, MenuItemCollection menu, FormCollection queryStrings, string treeAlias)
        {
            NodeId = nodeId;
            Menu = menu;
            QueryStrings = queryStrings;
            TreeAlias = treeAlias;
        }

        public string NodeId { get; }

        public MenuItemCollection Menu { get; }

        public FormCollection QueryStrings { get; }

        public string TreeAlias { get; }
    }
}

namespace Umbraco.Extensions
{
    public static class LinkGeneratorExtensions
    {
        /// <summary>The URL of the selected action with the action name cut off, for example "/umbraco/backoffice/usync/usyncnuexporterapi/".</summary>
        public static string GetUmbracoApiServiceBaseUrl<T>(this LinkGenerator linkGenerator, Expression<Func<T, object>> methodSelector)
        {
            var body = methodSelector.Body is UnaryExpression unary ? unary.Operand : methodSelector.Body;
            var action = ((MethodCallExpression)body).Method.Name;
            var url = linkGenerator.GetPathByAction(action, typeof(T).Name[..^"Controller".Length],
                new { area = typeof(T).GetCustomAttribute<PluginControllerAttribute>()?.AreaName });
            return url?[..^action.Length];
        }
    }
}
