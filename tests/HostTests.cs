using System.Net;

using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

using Newtonsoft.Json.Linq;

using Umbraco.Cms.Core.DependencyInjection;
using Umbraco.Cms.Core.Manifest;
using Umbraco.Cms.Web.Common.ApplicationBuilder;
using Umbraco.Extensions;

using uSync.BackOffice.Configuration;
using uSync.Exporter;
using uSync.Exporter.Options;

namespace Exporter.Tests;

public class ComposeTests
{
    [Fact]
    public void Composers_start_the_exporter_once_from_its_settings()
    {
        // Command-line keys set the page size and disable MediaHandler, so the asserts below can
        // tell the settings were read.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            ApplicationName = "Example",
            ContentRootPath = Site.Example,
            Args = ["--uSync:Exporter:Settings:PageSize=7", "--uSync:Exporter:Handlers:DisabledHandlers:0=MediaHandler"],
        });
        var umbraco = builder.CreateUmbracoBuilder().AddComposers();
        // AddComposers has already run the exporter's composer. A further AdduSyncExporter call
        // must add no services.
        var count = builder.Services.Count;
        umbraco.AdduSyncExporter();
        Assert.Equal(count, builder.Services.Count);

        umbraco.Build();
        var services = builder.Build().Services;
        Assert.Equal(7, services.GetRequiredService<IOptions<uSyncExporterOptions>>().Value.PageSize);
        // The handler set named "Exporter" takes its disabled list from the command line and still
        // groups TemplateHandler under "Files".
        var set = services.GetRequiredService<IOptionsMonitor<uSyncHandlerSetSettings>>().Get("Exporter");
        Assert.Equal(["MediaHandler"], set.DisabledHandlers);
        Assert.Equal("Files", set.Handlers["TemplateHandler"].Group);
        // Single, not Contains: the pipeline filter must be registered exactly once.
        Assert.Single(services.GetRequiredService<IOptions<UmbracoPipelineOptions>>().Value.PipelineFilters, x => x.Name == "uSyncComplete");
        var manifests = new List<PackageManifest>();
        services.GetRequiredService<ManifestFilterCollection>().Filter(manifests);
        Assert.Single(manifests, x => x.PackageName == "uSync Exporter");
    }
}

public class HostTests(DefaultSite site) : IClassFixture<DefaultSite>
{
    public static string Menu(Site site, string tree, string id)
        => string.Join(",", site.Get($"{Site.Host}menu/{tree}?id={id}")["menuItems"].Select(x => (string)x["alias"]));

    [Fact]
    public void Manifest_gives_the_back_office_the_addon_scripts_and_stylesheet()
    {
        var manifests = site.Get(Site.Host + "manifests");
        // Seven scripts are listed. The stylesheet list holds only the add-on's css.
        Assert.Equal(7, manifests["scripts"].Count());
        Assert.Equal(["/App_Plugins/uSyncExporter/usyncexporter.css"], manifests["stylesheets"].Values<string>());
        // Every listed script and stylesheet must be served, not just named.
        Assert.All(manifests["scripts"].Concat(manifests["stylesheets"]), x => site.Client.GetAsync((string)x).Result.EnsureSuccessStatusCode());
    }

    [Fact]
    public void Server_variables_point_the_client_at_the_api()
    {
        var variables = site.Get(Site.Host + "servervariables")["uSyncExporter"];
        Assert.Equal("/App_Plugins/uSyncExporter", (string)variables["exporterPluginPath"]);
        Assert.False((bool)variables["exporterDisableImport"]);
        // The exporterService variable is the api base the client calls. Appending GetApi to it
        // must answer true.
        Assert.True((bool)site.Get((string)variables["exporterService"] + "GetApi"));
    }

    [Fact]
    public void Api_answers_signed_in_users_only()
    {
        // A client without the signed-in session gets 401.
        Assert.Equal(HttpStatusCode.Unauthorized, new HttpClient { BaseAddress = site.Url }.GetAsync(Site.Api + "GetApi").Result.StatusCode);
        Assert.False((bool)site.Get(Site.Api + "IsLicenced"));
        Assert.Empty(site.Get(Site.Api + "GetExporters"));
        var settings = site.Get(Site.Api + "GetSettings");
        Assert.True((bool)settings["includeMedia"]);
        Assert.False((bool)settings["includeLinked"]);
    }

    [Fact]
    public void Usync_tree_shows_the_exporter_node_disabled_with_its_dashboard()
    {
        var node = Assert.Single(site.Get(Site.Host + "tree/usync?id=-1"));
        Assert.Equal("Exporter", (string)node["name"]);
        Assert.True((bool)node["metaData"]["disabled"]);
        Assert.Equal("/App_Plugins/uSyncExporter/backoffice/uSyncExporter/dashboard.html", (string)node["metaData"]["view"]);
        site.Client.GetAsync((string)node["metaData"]["view"]).Result.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// The exporter's aliases (usyncexport, usyncimport, usyncgroupExport) depend on tree and node.
    /// Content node 1101 and the uSync tree get none of them.
    /// </summary>
    [Theory]
    [InlineData("content", "-1", "create,sort,usyncexport,refreshNode")]
    [InlineData("content", "1101", "create,delete")]
    [InlineData("documentTypes", "-1", "create,usyncimport,refreshNode")]
    [InlineData("documentTypes", "1001", "create,delete,usyncgroupExport")]
    [InlineData("documentTypes", "1002", "create,export,usyncexport,delete")]
    [InlineData("templates", "1030", "create,delete,usyncexport")]
    [InlineData("uSync", "-1", "create,refreshNode")]
    public void Menu_gets_the_exporter_items_by_tree_and_node(string tree, string id, string items)
        => Assert.Equal(items, Menu(site, tree, id));

    [Fact]
    public void Menu_items_carry_their_label_and_action()
    {
        JToken Item(string tree, string id, string alias)
            => site.Get($"{Site.Host}menu/{tree}?id={id}")["menuItems"].Single(x => (string)x["alias"] == alias);

        var import = Item("mediaTypes", "-1", "usyncimport");
        Assert.Equal("Import a sync pack", (string)import["name"]);
        Assert.Equal("uSyncExportManager.openImportDialog", (string)import["metaData"]["jsAction"]);
        Assert.Equal("/App_Plugins/uSyncExporter/dataTypes/groupdialog.html", (string)Item("dataTypes", "1010", "usyncgroupExport")["metaData"]["actionView"]);
        var export = Item("media", "-1", "usyncexport");
        Assert.Equal("Export", (string)export["name"]);
        Assert.Equal("/App_Plugins/uSyncExporter/export.html", (string)export["metaData"]["actionView"]);
    }
}

public class ImportDisabledTests(ImportDisabledSite site) : IClassFixture<ImportDisabledSite>
{
    [Fact]
    public void Import_off_keeps_content_export_and_drops_the_rest()
    {
        Assert.True((bool)site.Get(Site.Host + "servervariables")["uSyncExporter"]["exporterDisableImport"]);
        Assert.Equal("create,sort,usyncexport,refreshNode", HostTests.Menu(site, "content", "-1"));
        Assert.Equal("create,refreshNode", HostTests.Menu(site, "documentTypes", "-1"));
        // With import off, document type 1002 keeps Umbraco's own export but loses usyncexport.
        // The content root keeps it.
        Assert.Equal("create,export,delete", HostTests.Menu(site, "documentTypes", "1002"));
        foreach (var action in new[] { "ReportPack", "ImportPack" })
            Assert.Equal(HttpStatusCode.InternalServerError, site.Client.PostAsync(Site.Api + action, new StringContent("{}", null, "application/json")).Result.StatusCode);
    }

    [Fact]
    public void Upload_body_limit_applies_on_the_api_path_only()
    {
        // The 200,000-byte upload is sized to exceed the configured body limit.
        HttpStatusCode Post(string path)
            => site.Client.PostAsync(path, new MultipartFormDataContent { { new ByteArrayContent(new byte[200_000]), "file", "big.usync" } }).Result.StatusCode;

        Assert.Equal(HttpStatusCode.RequestEntityTooLarge, Post(Site.Api + "UploadFile"));
        // The login path answers 401, not 413, so the limit applies only under the api path.
        Assert.Equal(HttpStatusCode.Unauthorized, Post(Site.Host + "login"));
    }
}

public class DisabledTests(DisabledSite site) : IClassFixture<DisabledSite>
{
    [Fact]
    public void Disabled_exporter_adds_no_menu_items_and_turns_import_off()
    {
        Assert.True((bool)site.Get(Site.Host + "servervariables")["uSyncExporter"]["exporterDisableImport"]);
        // A disabled exporter removes usyncexport from the content root, unlike the import-off
        // site.
        Assert.Equal("create,sort,refreshNode", HostTests.Menu(site, "content", "-1"));
        Assert.Equal("create,refreshNode", HostTests.Menu(site, "documentTypes", "-1"));
    }
}
