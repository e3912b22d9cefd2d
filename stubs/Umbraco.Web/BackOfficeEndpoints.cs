// Stand-in for the Umbraco 13 back office's server side: sign-in, the back-office page, server
// variables, package manifests, tree nodes and node menus, read from the site data and the
// registered trees.
using System.Reflection;
using System.Security.Claims;

using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;

using Newtonsoft.Json;

using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Actions;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Manifest;
using Umbraco.Cms.Core.Models.Trees;
using Umbraco.Cms.Core.Notifications;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Trees;
using Umbraco.Cms.Web.BackOffice.Trees;
using Umbraco.Cms.Web.Common.Attributes;
using Umbraco.Cms.Web.Common.Site;

namespace Umbraco.Extensions;

public static class BackOfficeEndpoints
{
    /// <summary>Serves the npm packages that the back-office page loads under /umbraco/lib.</summary>
    public static void UseBackOfficeLibraries(this WebApplication app)
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (folder is not null && !Directory.Exists(Path.Combine(folder.FullName, "node_modules"))) folder = folder.Parent;
        if (folder is null) return;

        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Path.Combine(folder.FullName, "node_modules")),
            RequestPath = "/umbraco/lib",
        });
    }

    public static void MapBackOffice(this WebApplication app)
    {
        const string root = "/umbraco/backoffice/host";

        app.MapGet("/umbraco", (IWebHostEnvironment environment) =>
            Results.File(environment.WebRootFileProvider.GetFileInfo("umbraco/backoffice.html").CreateReadStream(), "text/html"));

        app.MapPost($"{root}/login", async (HttpContext context, IConfiguration config) =>
        {
            var form = await context.Request.ReadFormAsync();
            // Only the one unattended user from configuration can sign in here, by comparing name
            // and password as plain strings; Umbraco checks back-office users stored in its
            // database.
            var user = config["Umbraco:CMS:Unattended:UnattendedUserEmail"];
            if (string.IsNullOrEmpty(user) || form["username"] != user || form["password"] != config["Umbraco:CMS:Unattended:UnattendedUserPassword"])
                return Results.Unauthorized();

            var identity = new ClaimsIdentity([new Claim(ClaimTypes.Name, user)], Constants.Security.BackOfficeAuthenticationType);
            await context.SignInAsync(Constants.Security.BackOfficeAuthenticationType, new ClaimsPrincipal(identity));
            return Results.Ok();
        });

        app.MapGet($"{root}/servervariables", (IEventAggregator events) =>
        {
            var notification = new ServerVariablesParsingNotification(new Dictionary<string, object>());
            events.Publish(notification);
            return Json(notification.ServerVariables);
        });

        app.MapGet($"{root}/manifests", (ManifestFilterCollection filters) =>
        {
            // The list starts empty, so only manifest filters supply scripts and stylesheets;
            // Umbraco also reads each package.manifest file under App_Plugins.
            var manifests = new List<PackageManifest>();
            filters.Filter(manifests);
            return Json(new
            {
                scripts = manifests.SelectMany(x => x.Scripts ?? []),
                stylesheets = manifests.SelectMany(x => x.Stylesheets ?? []),
            });
        });

        app.MapGet($"{root}/trees", (Dictionary<string, Type> trees) => Json(
            SiteData.Trees.Select(x => new { alias = x.Key, section = x.Value.Section, entityType = x.Value.Types[0] })
                .Concat(trees.Values.Select(x => x.GetCustomAttribute<TreeAttribute>())
                    .Where(x => x.TreeUse.HasFlag(TreeUse.Main))
                    .Select(x => new { alias = x.TreeAlias, section = x.SectionAlias, entityType = (string)null }))))
            .RequireAuthorization();

        app.MapGet($"{root}/tree/{{alias}}", (string alias, string id, SiteData site, Dictionary<string, Type> trees, IServiceProvider services) =>
        {
            if (!SiteData.Trees.TryGetValue(alias, out var tree))
            {
                // An add-on tree's controller is built per request and called directly; Umbraco
                // routes tree controllers as API controllers.
                var controller = (TreeController)ActivatorUtilities.CreateInstance(services, trees[alias]);
                var nodes = controller.GetTreeNodes(id, new FormCollection(null)).Value;
                foreach (var node in nodes.Where(x => x.RoutePath is not null)) node.AdditionalData["view"] = ViewOf(node.RoutePath, trees);
                return Json(nodes);
            }

            return Json(site.Children(int.Parse(id)).Where(x => tree.Types.Contains(x.Type)).Select(x =>
                new TreeNode(x.Id.ToString(), id, null, null)
                {
                    Name = x.Name,
                    Udi = x.Udi,
                    NodeType = x.Type,
                    Icon = x.Type.EndsWith("-container") ? "icon-folder" : "icon-document",
                    HasChildren = site.Children(x.Id).Any(),
                }));
        }).RequireAuthorization();

        app.MapGet($"{root}/menu/{{alias}}", (string alias, string id, SiteData site, ActionCollection actions, ILocalizedTextService text, IEventAggregator events) =>
        {
            var menu = new MenuItemCollection(actions);
            var type = int.TryParse(id, out var nodeId) ? site.Get(nodeId)?.Type : null;
            // The menu is a fixed set of actions chosen by tree alias and node type, and no tree's
            // GetMenuForNode is called, unlike Umbraco, which takes the menu from the tree
            // controller.
            string[] items = id == Constants.System.RootString
                ? [ActionNew.ActionAlias, .. alias is "content" or "media" ? new[] { ActionSort.ActionAlias } : [], ActionRefreshNode.ActionAlias]
                : [ActionNew.ActionAlias, .. type is "document-type" or "media-type" ? new[] { ActionExport.ActionAlias } : [], ActionDelete.ActionAlias];
            menu.Items.AddRange(items.Select(x => new MenuItem(x, text.Localize("actions", x))));

            events.Publish(new MenuRenderingNotification(id, menu, new FormCollection(null), alias));
            return Json(menu);
        }).RequireAuthorization();
    }

    /// <summary>A route "section/tree/action/id" opens /App_Plugins/{tree's plugin area}/backoffice/{tree}/{action}.html.</summary>
    private static string ViewOf(string routePath, Dictionary<string, Type> trees)
    {
        var parts = routePath.Split('/');
        return trees.TryGetValue(parts[1], out var tree)
            ? $"/App_Plugins/{tree.GetCustomAttribute<PluginControllerAttribute>()?.AreaName}/backoffice/{parts[1]}/{parts[2]}.html"
            : null;
    }

    private static IResult Json(object value) => Results.Content(JsonConvert.SerializeObject(value), "application/json");
}
