// Stand-in for the site's database: the items of an Umbraco site (content, media, types, folders,
// templates) kept in one JSON file, umbraco/Data/site.json under the content root.
using System.Reflection;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Models.Entities;
using Umbraco.Cms.Core.Services;

namespace Umbraco.Cms.Web.Common.Site;

public class SiteItem
{
    public int Id { get; set; }

    public Guid Key { get; set; }

    /// <summary>The udi entity type, for example "document" or "document-type-container".</summary>
    public string Type { get; set; }

    public string Name { get; set; }

    public int ParentId { get; set; } = Constants.System.Root;

    /// <summary>The rest: alias, contentType, file, values.</summary>
    public JObject Data { get; set; } = [];

    [JsonIgnore]
    public GuidUdi Udi => new(Type, Key);
}

public class SiteData
{
    /// <summary>Tree alias, its section and the entity types it lists; the first is its items' type.</summary>
    public static readonly Dictionary<string, (string Section, string[] Types)> Trees = new()
    {
        ["content"] = ("content", ["document"]),
        ["media"] = ("media", ["media"]),
        ["documentTypes"] = ("settings", ["document-type", "document-type-container"]),
        ["mediaTypes"] = ("settings", ["media-type", "media-type-container"]),
        ["dataTypes"] = ("settings", ["data-type", "data-type-container"]),
        ["templates"] = ("settings", ["template"]),
    };

    private readonly object _lock = new();

    public SiteData(string file)
    {
        File = file;
        Items = JsonConvert.DeserializeObject<List<SiteItem>>(System.IO.File.ReadAllText(file));
    }

    public string File { get; }

    public List<SiteItem> Items { get; }

    public SiteItem Get(int id) => Items.FirstOrDefault(x => x.Id == id);

    public SiteItem Get(Guid key) => Items.FirstOrDefault(x => x.Key == key);

    public IEnumerable<SiteItem> Children(int id) => Items.Where(x => x.ParentId == id);

    public static string TreeOf(string entityType) => Trees.FirstOrDefault(x => x.Value.Types.Contains(entityType)).Key;

    public void Save()
    {
        lock (_lock) System.IO.File.WriteAllText(File, JsonConvert.SerializeObject(Items, Formatting.Indented));
    }
}

/// <summary>IEntityService over the site data: Get(int) only, every other member throws NotSupportedException.</summary>
public class SiteEntityService : DispatchProxy
{
    private SiteData _site;

    public static IEntityService Create(SiteData site)
    {
        var service = Create<IEntityService, SiteEntityService>();
        ((SiteEntityService)(object)service)._site = site;
        return service;
    }

    protected override object Invoke(MethodInfo targetMethod, object[] args)
    {
        if (targetMethod.Name != nameof(IEntityService.Get) || args is not [int id])
            throw new NotSupportedException(targetMethod.Name);

        var item = _site.Get(id);
        return item is null ? null : new EntitySlim
        {
            Id = item.Id,
            Key = item.Key,
            Name = item.Name,
            ParentId = item.ParentId,
            NodeObjectType = ObjectTypes.GetGuid(UdiEntityTypeHelper.ToUmbracoObjectType(item.Type)),
        };
    }
}
