/*
 * The tests drive the add-on's HTTP API through shared site fixtures. Export runs CreateExport
 * over the items that GetSyncItems returns, then downloads the finished pack from GetExport. Run
 * repeats each step request, carrying the returned id, step index and next page, until the run
 * completes or fails. Entries and Entry turn the zip and the example site's data into sorted entry
 * paths of the form items/{Type}/{Key}.json, so whole packs can be compared at once.
 */
using System.IO.Compression;
using System.Net;

using Newtonsoft.Json.Linq;

namespace Exporter.Tests;

public class ExportTests(DefaultSite site) : IClassFixture<DefaultSite>
{
    /// <summary>
    /// Read once from the example site's data file; Entry uses Single, so an id that is missing or
    /// repeated there throws instead of giving a path.
    /// </summary>
    private static readonly JArray SiteItems = JArray.Parse(File.ReadAllText(Path.Combine(Site.Example, "umbraco/Data/site.json")));

    public static string Entry(int id)
    {
        var item = SiteItems.Single(x => (int)x["Id"] == id);
        return $"items/{item["Type"]}/{item["Key"]}.json";
    }

    /// <summary>Posts the step request again with the returned id, step and page, as the client does, until the run completes or fails.</summary>
    public static List<JToken> Run(Site site, string action, JObject request)
    {
        var responses = new List<JToken>();
        // Loops while there is no response yet, or while the last one is neither complete nor
        // failed; a response with success false ends the run at once.
        while (responses.LastOrDefault() is not { } last || !((bool)last["exportComplete"] || !(bool)last["response"]["success"]))
        {
            if (responses.Count > 0)
            {
                // The first post goes out as built; each later one continues the same run from the
                // step and page that the previous response named.
                request["id"] = responses[^1]["id"];
                request["stepIndex"] = responses[^1]["stepIndex"];
                request["request"]["pageNumber"] = responses[^1]["nextPage"];
            }

            responses.Add(site.Post(Site.Api + action, request));
        }

        return responses;
    }

    public static byte[] Export(Site site, object picked, bool files = true)
    {
        // Only includeFiles follows the files argument; system and media files are always asked
        // for.
        var run = Run(site, "CreateExport", new JObject
        {
            ["name"] = "pack",
            ["request"] = new JObject
            {
                ["items"] = site.Post(Site.Api + "GetSyncItems", picked),
                ["options"] = new JObject { ["includeFiles"] = files, ["includeSystemFiles"] = true, ["includeMediaFiles"] = true },
            },
        });
        // The download names only the run's id and the pack name; the inner request is left empty.
        var download = site.Client.PostAsync(Site.Api + "GetExport", new StringContent(
            new JObject { ["id"] = run[^1]["id"], ["name"] = "pack", ["request"] = new JObject() }.ToString(), null, "application/json")).Result;
        Assert.Equal("pack.usync", download.Content.Headers.ContentDisposition.FileName);
        return download.Content.ReadAsByteArrayAsync().Result;
    }

    /// <summary>
    /// Sorted so that comparisons don't depend on the order in which entries were written to the
    /// zip.
    /// </summary>
    public static string[] Entries(byte[] pack)
        => new ZipArchive(new MemoryStream(pack)).Entries.Select(x => x.FullName).Order().ToArray();

    [Fact]
    public void Export_packs_a_node_with_its_children_and_the_website_files()
    {
        var pack = Export(site, new[] { new { id = "1101", entityType = "document", includeChildren = true } });

        Assert.Equal(new[] { "Views/home.cshtml", Entry(1101), Entry(1102), "wwwroot/css/site.css" }.Order(), Entries(pack));
        var css = new StreamReader(new ZipArchive(new MemoryStream(pack)).GetEntry("wwwroot/css/site.css").Open()).ReadToEnd();
        Assert.Contains("https://example.org/styles", css);
    }

    [Fact]
    public void Export_adds_ancestors_and_content_types_and_leaves_files_out()
    {
        var pack = Export(site, new[] { new { id = "1102", entityType = "document", includeAncestors = true, includeDependencies = true } }, files: false);

        Assert.Equal(new[] { "Views/home.cshtml", Entry(1100), Entry(1101), Entry(1102), Entry(1002), Entry(1003) }.Order(), Entries(pack));
    }

    [Fact]
    public void Export_of_the_media_root_packs_the_tree_and_its_files()
    {
        // An id of -1 picks the media root; with includeChildren, the pack holds the tree's item
        // and its file under _media.
        var pack = Export(site, new[] { new { id = "-1", entityType = "media", includeChildren = true } }, files: false);

        Assert.Equal(new[] { "Views/home.cshtml", "_media/media/logo.svg", Entry(1200) }.Order(), Entries(pack));
    }

    [Fact]
    public void Sync_items_are_refused_for_no_list_and_for_nothing_found()
    {
        // Both a null list and a list whose only id matches no item give a server error.
        Assert.Equal(HttpStatusCode.InternalServerError, site.Client.PostAsync(Site.Api + "GetSyncItems", new StringContent("null", null, "application/json")).Result.StatusCode);
        Assert.Equal(HttpStatusCode.InternalServerError, site.Client.PostAsync(Site.Api + "GetSyncItems",
            new StringContent("""[{"id":"999","entityType":"document"}]""", null, "application/json")).Result.StatusCode);
    }
}

public class PagingTests(ImportDisabledSite site) : IClassFixture<ImportDisabledSite>
{
    [Fact]
    public void Steps_page_by_page_size_and_move_on_when_all_pages_are_done()
    {
        var run = ExportTests.Run(site, "CreateExport", new JObject
        {
            ["request"] = new JObject
            {
                ["items"] = site.Post(Site.Api + "GetSyncItems", new[] { new { id = "1101", entityType = "document", includeChildren = true, includeDependencies = true } }),
            },
        });

        // Each pair is a response's step index and next page: steps 1 and 2 each answer three
        // times before the index moves on, and steps 3 to 6 answer once each.
        Assert.Equal("1:0 1:1 1:2 2:0 2:1 2:2 3:0 4:0 5:0 6:0", string.Join(" ", run.Select(x => $"{x["stepIndex"]}:{x["nextPage"]}")));
        Assert.Equal(100, (int)run[^1]["progress"]["percent"]);
        Assert.True((bool)run[^1]["exportComplete"]);
    }
}
