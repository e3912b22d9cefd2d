// Stand-in for uSync.Expansions.Core's pack services, written from the add-on's calls.
using Umbraco.Cms.Core.Hosting;
using Umbraco.Cms.Web.Common.Site;

using uSync.Core.Sync;
using uSync.Expansions.Core.Physical;

namespace uSync.Expansions.Core.Services;

public static class SyncPackResponseHelper
{
    public static SyncPackResponse Succeed(bool allPagesProcessed) => new() { AllPagesProcessed = allPagesProcessed };
}

public class SyncItemService
{
    public IEnumerable<SyncItem> GetAllItems(IEnumerable<SyncItem> items) => throw new NotImplementedException();
}

public class SyncDependencyService
{
    public SyncPackResponse GetDependencies(SyncPackRequest request) => throw new NotImplementedException();
}

public class SyncPackFileService
{
    public void SaveSyncItems(string folder, IEnumerable<SyncItem> items) => throw new NotImplementedException();

    public void UnpackExport(string file) => throw new NotImplementedException();
}

public class SyncPackService
{
    public SyncPackResponse ExportItems(SyncPackRequest request) => throw new NotImplementedException();
    public SyncPackResponse ExportFiles(string folder, SyncPackFileOptions options) => throw new NotImplementedException();
    public SyncPackResponse ExportMedia(SyncPackRequest request) => throw new NotImplementedException();
    public void RemoveProcessingFiles(SyncPackRequest request) => throw new NotImplementedException();
    public MemoryStream PackExport(SyncPackRequest request) => throw new NotImplementedException();
    public SyncPackResponse ValidatePack(SyncPackRequest request) => throw new NotImplementedException();
    public SyncPackResponse ReportChanges(SyncPackRequest request) => throw new NotImplementedException();
    public void GenerateFileHash(SyncPackRequest request, SyncPackFileOptions options) => throw new NotImplementedException();
    public SyncPackResponse ReportWebsiteFileChanges(SyncPackRequest request) => throw new NotImplementedException();
    public SyncPackResponse GetReportActions(SyncPackRequest request) => throw new NotImplementedException();
    public void CleanReportedFolder(string folder) => throw new NotImplementedException();
    public Task<SyncPackResponse> CreateRestorePoint(string name, string source, SyncPackRequest request) => throw new NotImplementedException();
    public SyncPackResponse ImportItems(SyncPackRequest request) => throw new NotImplementedException();
    public SyncPackResponse ImportItemsSecondPass(SyncPackRequest request) => throw new NotImplementedException();
    public SyncPackResponse ImportWebsiteFiles(SyncPackRequest request) => throw new NotImplementedException();
    public SyncPackResponse ImportMedia(SyncPackRequest request) => throw new NotImplementedException();
    public SyncPackResponse ImportFinalize(SyncPackRequest request) => throw new NotImplementedException();
    public SyncPackResponse GetImportResults(SyncPackRequest request) => throw new NotImplementedException();
}
