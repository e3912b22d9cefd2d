// Stand-in for uSync.Expansions.Core's pack services, written from the add-on's calls. A pack folder
// holds items/{entity type}/{key}.json (an item as the site data has it, its parent by key), the
// website files at their site paths, _media/ (media files at their web paths) and, while a run
// works, its _*.json working files.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Hosting;
using Umbraco.Cms.Web.Common.Site;

using uSync.Core.Dependency;
using uSync.Core.Sync;
using uSync.Expansions.Core.Physical;

namespace uSync.Expansions.Core.Services;

public static class SyncPackResponseHelper
{
    public static SyncPackResponse Succeed(bool allPagesProcessed) => new() { AllPagesProcessed = allPagesProcessed };

    public static List<T> Page<T>(SyncPackRequest request, IEnumerable<T> items)
        => items.Skip(request.PageNumber * request.PageSize).Take(request.PageSize).ToList();

    public static SyncPackResponse Paged(SyncPackRequest request, int count)
        => Succeed((request.PageNumber + 1) * request.PageSize >= count);

    internal static SiteItem Find(this SiteData site, Udi udi) => site.Get(((GuidUdi)udi).Guid);

    internal static List<T> ReadList<T>(string folder, string name)
    {
        var file = Path.Combine(folder, name);
        return File.Exists(file) ? JsonConvert.DeserializeObject<List<T>>(File.ReadAllText(file)) : [];
    }

    internal static void WriteList<T>(string folder, string name, IEnumerable<T> items)
        => File.WriteAllText(Path.Combine(folder, name), JsonConvert.SerializeObject(items));

    internal static void AddToList(string folder, string name, IEnumerable<JObject> items)
        => WriteList(folder, name, ReadList<JObject>(folder, name).Concat(items));
}

public class SyncItemService
{
    private readonly SiteData _site;

    public SyncItemService(SiteData site) => _site = site;

    /// <summary>Each picked item with, by its flags, its ancestors and descendants, without repeats; a root udi stands for its tree.</summary>
    public IEnumerable<SyncItem> GetAllItems(IEnumerable<SyncItem> items)
    {
        var all = new List<SyncItem>();
        foreach (var picked in items)
        {
            var item = _site.Find(picked.Udi);
            var found = new List<SiteItem>();
            for (var parent = item is null ? null : _site.Get(item.ParentId); parent is not null && picked.Flags.HasFlag(DependencyFlags.IncludeAncestors); parent = _site.Get(parent.ParentId))
                found.Insert(0, parent);
            if (item is not null) found.Add(item);
            if (picked.Flags.HasFlag(DependencyFlags.IncludeChildren) && (item is not null || ((GuidUdi)picked.Udi).IsRoot))
                found.AddRange(Descendants(item?.Id ?? Constants.System.Root).Where(x => SiteData.TreeOf(x.Type) == SiteData.TreeOf(picked.Udi.EntityType)));

            all.AddRange(found.Select(x => new SyncItem { Name = x.Name, Udi = x.Udi, Flags = picked.Flags }));
        }

        return all.DistinctBy(x => x.Udi).ToList();
    }

    private IEnumerable<SiteItem> Descendants(int id) => _site.Children(id).SelectMany(x => Descendants(x.Id).Prepend(x));
}

public class SyncPackFileService
{
    internal const string ItemsFile = "_items.json";

    public void SaveSyncItems(string folder, IEnumerable<SyncItem> items) => SyncPackResponseHelper.WriteList(folder, ItemsFile, items);

    public void UnpackExport(string file) => ZipFile.ExtractToDirectory(file, Path.GetDirectoryName(file), true);
}

public class SyncDependencyService
{
    private readonly SiteData _site;

    public SyncDependencyService(SiteData site) => _site = site;

    /// <summary>A document or media item flagged IncludeDependencies brings its content type into the run's list.</summary>
    public SyncPackResponse GetDependencies(SyncPackRequest request)
    {
        var items = SyncPackResponseHelper.ReadList<SyncItem>(request.Folder, SyncPackFileService.ItemsFile);
        foreach (var item in SyncPackResponseHelper.Page(request, items).Where(x => x.Flags.HasFlag(DependencyFlags.IncludeDependencies)))
        {
            var content = _site.Find(item.Udi);
            var type = _site.Items.FirstOrDefault(x => x.Type == content?.Type + "-type" && (string)x.Data["alias"] == (string)content.Data["contentType"]);
            if (type is not null && !items.Any(x => x.Udi == type.Udi))
                items.Add(new SyncItem { Name = type.Name, Udi = type.Udi });
        }

        SyncPackResponseHelper.WriteList(request.Folder, SyncPackFileService.ItemsFile, items);
        return SyncPackResponseHelper.Paged(request, items.Count);
    }
}

public class SyncPackService
{
    private const string Report = "_report.json", Hashes = "_hashes.json", Pending = "_pending.json", Results = "_results.json";

    private readonly SiteData _site;
    private readonly IHostingEnvironment _hostingEnvironment;

    public SyncPackService(SiteData site, IHostingEnvironment hostingEnvironment)
    {
        _site = site;
        _hostingEnvironment = hostingEnvironment;
    }

    public SyncPackResponse ExportItems(SyncPackRequest request)
    {
        var items = SyncPackResponseHelper.ReadList<SyncItem>(request.Folder, SyncPackFileService.ItemsFile);
        var page = SyncPackResponseHelper.Page(request, items);
        for (var i = 0; i < page.Count; i++)
        {
            var item = _site.Find(page[i].Udi);
            if (item is null) continue;
            var file = Path.Combine(request.Folder, "items", item.Type, $"{item.Key}.json");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, PackItem(item).ToString());
            request.Callbacks?.Update?.Invoke($"Exported {item.Name}", request.PageNumber * request.PageSize + i + 1, items.Count);
        }

        return SyncPackResponseHelper.Paged(request, items.Count);
    }

    /// <summary>Copies the site folders into the pack less the excluded names, applying "old=new" replacements to text files.</summary>
    public SyncPackResponse ExportFiles(string folder, SyncPackFileOptions options)
    {
        foreach (var source in options.Folders.Select(_hostingEnvironment.MapPathContentRoot).Where(Directory.Exists))
        {
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories)
                .Where(x => !options.Exclusions.Contains(Path.GetFileName(x), StringComparer.OrdinalIgnoreCase)))
            {
                var target = Path.Combine(folder, Path.GetRelativePath(_hostingEnvironment.ApplicationPhysicalPath, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                var bytes = File.ReadAllBytes(file);
                if (bytes.Contains((byte)0) || options.Replacements.Count == 0)
                {
                    File.WriteAllBytes(target, bytes);
                    continue;
                }

                File.WriteAllText(target, options.Replacements.Select(x => x.Split('=', 2)).Where(x => x.Length == 2)
                    .Aggregate(Encoding.UTF8.GetString(bytes), (text, pair) => text.Replace(pair[0], pair[1])));
            }
        }

        return SyncPackResponseHelper.Succeed(true);
    }

    public SyncPackResponse ExportMedia(SyncPackRequest request)
    {
        foreach (var file in SyncPackResponseHelper.ReadList<SyncItem>(request.Folder, SyncPackFileService.ItemsFile)
            .Select(x => (string)_site.Find(x.Udi)?.Data["file"]).Where(x => x is not null))
        {
            var target = Path.Combine(request.Folder, "_media", file.TrimStart('/'));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(_hostingEnvironment.MapPathWebRoot(file), target, true);
        }

        return SyncPackResponseHelper.Succeed(true);
    }

    public void RemoveProcessingFiles(SyncPackRequest request)
    {
        foreach (var file in Directory.GetFiles(request.Folder, "_*.json")) File.Delete(file);
    }

    public MemoryStream PackExport(SyncPackRequest request)
    {
        var stream = new MemoryStream();
        ZipFile.CreateFromDirectory(request.Folder, stream);
        stream.Position = 0;
        return stream;
    }

    public SyncPackResponse ValidatePack(SyncPackRequest request)
        => PackItemFiles(request.Folder).Any()
            ? SyncPackResponseHelper.Succeed(true)
            : new SyncPackResponse { Success = false, AllPagesProcessed = true, Message = "The pack holds no items" };

    /// <summary>Each item of the pack against the site: Create, Update (with what differs) or NoChange.</summary>
    public SyncPackResponse ReportChanges(SyncPackRequest request)
    {
        var files = PackItemFiles(request.Folder);
        SyncPackResponseHelper.AddToList(request.Folder, Report, SyncPackResponseHelper.Page(request, files).Select(file =>
        {
            var item = JObject.Parse(File.ReadAllText(file));
            var current = _site.Get((Guid)item["key"]);
            var differences = current is null ? [] : Differences(PackItem(current), item).ToArray();
            return Action(item, current is null ? "Create" : differences.Length > 0 ? "Update" : "NoChange", differences);
        }));

        return SyncPackResponseHelper.Paged(request, files.Count);
    }

    public void GenerateFileHash(SyncPackRequest request, SyncPackFileOptions options)
    {
        if (!request.Options.IncludeFileHash) return;
        SyncPackResponseHelper.WriteList(options.RootFolder, Hashes, options.Folders.Where(Directory.Exists)
            .SelectMany(x => Directory.GetFiles(x, "*", SearchOption.AllDirectories))
            .Where(x => !options.Exclusions.Contains(Path.GetFileName(x), StringComparer.OrdinalIgnoreCase))
            .Select(x => new JObject { ["path"] = Path.GetRelativePath(options.RootFolder, x), ["hash"] = Hash(x) }));
    }

    /// <summary>The pack's website files against the site's, by hash.</summary>
    public SyncPackResponse ReportWebsiteFileChanges(SyncPackRequest request)
    {
        SyncPackResponseHelper.AddToList(request.Folder, Report, SyncPackResponseHelper.ReadList<JObject>(request.Folder, Hashes).Select(x =>
        {
            var file = _hostingEnvironment.MapPathContentRoot((string)x["path"]);
            var change = !File.Exists(file) ? "Create" : Hash(file) != (string)x["hash"] ? "Update" : "NoChange";
            return new JObject { ["name"] = x["path"], ["type"] = "file", ["change"] = change };
        }));

        return SyncPackResponseHelper.Succeed(true);
    }

    public SyncPackResponse GetReportActions(SyncPackRequest request)
        => new() { AllPagesProcessed = true, Actions = SyncPackResponseHelper.ReadList<JObject>(request.Folder, Report) };

    public void CleanReportedFolder(string folder)
    {
        File.Delete(Path.Combine(folder, Report));
        File.Delete(Path.Combine(folder, Hashes));
    }

    /// <summary>Saves the site's current copy of each item that the pack holds under the site's temp folder.</summary>
    public async Task<SyncPackResponse> CreateRestorePoint(string name, string source, SyncPackRequest request)
    {
        var folder = Path.Combine(_hostingEnvironment.LocalTempPath, "uSync", "restore", request.RequestId.ToString());
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "restore.json"), JsonConvert.SerializeObject(new { name, source, request.User, created = DateTime.UtcNow }));
        SyncPackResponseHelper.WriteList(folder, "items.json", PackItemFiles(request.Folder)
            .Select(x => _site.Get((Guid)JObject.Parse(File.ReadAllText(x))["key"])).Where(x => x is not null).Select(PackItem));
        return SyncPackResponseHelper.Succeed(true);
    }

    public SyncPackResponse ImportWebsiteFiles(SyncPackRequest request)
    {
        var folders = request.Options.Folders.Concat(request.Options.SystemFolders).Select(x => Path.Combine(request.Folder, x.TrimStart('~', '/')));
        return CopyInto(request, folders, request.Folder, _hostingEnvironment.ApplicationPhysicalPath);
    }

    public SyncPackResponse ImportMedia(SyncPackRequest request)
        => CopyInto(request, [Path.Combine(request.Folder, "_media")], Path.Combine(request.Folder, "_media"), _hostingEnvironment.MapPathWebRoot("~/"));

    /// <summary>Writes the pack's items into the site; an item whose parent is not there yet waits for ImportFinalize.</summary>
    public SyncPackResponse ImportItems(SyncPackRequest request)
    {
        var files = PackItemFiles(request.Folder);
        var pending = SyncPackResponseHelper.ReadList<JObject>(request.Folder, Pending);
        var results = new List<JObject>();
        foreach (var item in SyncPackResponseHelper.Page(request, files).Select(x => JObject.Parse(File.ReadAllText(x))))
        {
            var current = _site.Get((Guid)item["key"]);
            results.Add(Action(item, current is null ? "Create" : Differences(PackItem(current), item).Any() ? "Update" : "NoChange", []));
            if (current is null)
                _site.Items.Add(current = new SiteItem { Id = _site.Items.Max(x => x.Id) + 1, Key = (Guid)item["key"], Type = (string)item["type"] });

            current.Name = (string)item["name"];
            current.Data = (JObject)item["data"];
            var parentKey = (Guid?)item["parentKey"];
            current.ParentId = parentKey is null ? Constants.System.Root : _site.Get(parentKey.Value)?.Id ?? Constants.System.Root;
            if (parentKey is not null && _site.Get(parentKey.Value) is null) pending.Add(item);
            request.Callbacks?.Update?.Invoke($"Imported {current.Name}", results.Count, files.Count);
        }

        _site.Save();
        SyncPackResponseHelper.WriteList(request.Folder, Pending, pending);
        SyncPackResponseHelper.AddToList(request.Folder, Results, results);
        return SyncPackResponseHelper.Paged(request, files.Count);
    }

    public SyncPackResponse ImportItemsSecondPass(SyncPackRequest request) => ImportFinalize(request);

    public SyncPackResponse ImportFinalize(SyncPackRequest request)
    {
        foreach (var item in SyncPackResponseHelper.ReadList<JObject>(request.Folder, Pending))
            _site.Get((Guid)item["key"]).ParentId = _site.Get((Guid)item["parentKey"])?.Id ?? Constants.System.Root;

        _site.Save();
        return SyncPackResponseHelper.Succeed(true);
    }

    public SyncPackResponse GetImportResults(SyncPackRequest request)
        => new() { AllPagesProcessed = true, Actions = SyncPackResponseHelper.ReadList<JObject>(request.Folder, Results) };

    private static SyncPackResponse CopyInto(SyncPackRequest request, IEnumerable<string> folders, string root, string siteRoot)
    {
        SyncPackResponseHelper.AddToList(request.Folder, Results, folders.Where(Directory.Exists)
            .SelectMany(x => Directory.GetFiles(x, "*", SearchOption.AllDirectories))
            .Select(file =>
            {
                var path = Path.GetRelativePath(root, file);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(siteRoot, path)));
                File.Copy(file, Path.Combine(siteRoot, path), true);
                return new JObject { ["name"] = path, ["type"] = "file", ["change"] = "Import" };
            }).ToList());
        return SyncPackResponseHelper.Succeed(true);
    }

    /// <summary>Round-tripped through JSON text, so that it compares equal with an item read from a pack.</summary>
    private JObject PackItem(SiteItem item) => JObject.Parse(JsonConvert.SerializeObject(new
    {
        key = item.Key,
        type = item.Type,
        name = item.Name,
        parentKey = _site.Get(item.ParentId)?.Key,
        data = item.Data,
    }));

    private static JObject Action(JObject item, string change, string[] details)
        => new() { ["name"] = item["name"], ["type"] = item["type"], ["key"] = item["key"], ["change"] = change, ["details"] = new JArray(details) };

    private static IEnumerable<string> Differences(JObject site, JObject pack)
        => new[] { "name", "parentKey" }.Where(x => !JToken.DeepEquals(site[x], pack[x]))
            .Concat(((JObject)site["data"]).Properties().Select(x => x.Name).Union(((JObject)pack["data"]).Properties().Select(x => x.Name))
                .Where(x => !JToken.DeepEquals(site["data"][x], pack["data"][x])));

    private static List<string> PackItemFiles(string folder)
        => Directory.Exists(Path.Combine(folder, "items"))
            ? Directory.GetFiles(Path.Combine(folder, "items"), "*.json", SearchOption.AllDirectories).Order().ToList()
            : [];

    private static string Hash(string file) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file)));
}
