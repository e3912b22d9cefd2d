// Stand-in for uSync.Core: the sync item and its dependency flags, written from the add-on's calls.
using Umbraco.Cms.Core;

using uSync.Core.Dependency;

namespace uSync.Core.Dependency
{
    [Flags]
    public enum DependencyFlags
    {
        None = 0,
        IncludeChildren = 1,
        IncludeAncestors = 2,
        IncludeDependencies = 4,
        IncludeMedia = 8,
        IncludeConfig = 16,
        IncludeLinked = 32,
        IncludeViews = 64,
    }
}

namespace uSync.Core.Sync
{
    public class SyncItem
    {
        public string Name { get; set; }

        public Udi Udi { get; set; }

        public DependencyFlags Flags { get; set; }
    }
}

namespace uSync.Core
{
    public static class DependencyFlagsExtensions
    {
        public static DependencyFlags Add(this DependencyFlags flags, DependencyFlags flag) => flags | flag;
    }
}
