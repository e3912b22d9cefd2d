/*
 * Gives every export or import run its own working folder and passes each step's work to the pack,
 * item, dependency and file services. The folder is a run-id subfolder of uSync/exports under the
 * host's local temp path. Most methods put that path on the incoming request before delegating, so
 * the downstream services all work in the same place. Only GetAllItems and CreateImportFolder
 * create the folder; every other method assumes it already exists. The methods form an export
 * chain (items, dependencies, item export, files, media, pack) and an import chain (unpack,
 * validate, report, restore point, import, finalize, results, clean), and each method is called
 * separately with the run id.
 */
using System;
using System.IO;
using System.Linq;

using Microsoft.Extensions.Logging;

using Umbraco.Cms.Core.Hosting;

using uSync.BackOffice.Services;
using uSync.Core;
using uSync.Expansions.Core;
using uSync.Expansions.Core.Extensions;
using uSync.Expansions.Core.Physical;
using uSync.Expansions.Core.Queue.Models;
using uSync.Expansions.Core.Queue.Services;
using uSync.Expansions.Core.Services;

namespace uSync.Exporter.Services;

public class SyncExporterService
{
    private readonly SyncPackService _packService;
    private readonly SyncItemService _itemService;

    private readonly SyncPackFileService _packFileService;
    private readonly SyncFileService _syncFileService;

    private readonly SyncDependencyService _dependencyService;

    private readonly ISyncLogEntryService _logEntryService;

    private readonly ILogger<SyncExporterService> _logger;

    /// <summary>
    /// The absolute root for all run folders. It is resolved once, so every run folder built from
    /// it is a full path.
    /// </summary>
    private readonly string _exporterRoot;

    public SyncExporterService(
        IHostingEnvironment hostingEnvironment,
        SyncFileService syncFileService,
        SyncItemService itemService,
        SyncPackService packService,
        SyncPackFileService packFileService,
        SyncDependencyService dependencyService,
        ISyncLogEntryService logEntryService,
        ILogger<SyncExporterService> logger)
    {
        _syncFileService = syncFileService;
        _packService = packService;
        _itemService = itemService;
        _dependencyService = dependencyService;
        _packFileService = packFileService;

        // GetFullPath normalizes the temp path. Run id X then maps to <full temp>/uSync/exports/X
        // through GetSyncPackFolder.
        _exporterRoot = Path.GetFullPath(Path.Combine(hostingEnvironment.LocalTempPath, "uSync", "exports"));
        _logEntryService = logEntryService;
        _logger = logger;
    }

    /// <summary>
    /// The first export step. It creates the run folder, resolves the requested items and saves
    /// them there. It finishes in one page and reports success only when at least one item was
    /// found.
    /// </summary>
    public SyncPackResponse GetAllItems(Guid id, SyncPackRequest request)
    {
        var folder = GetSyncPackFolder(id, true);

        var items = _itemService.GetAllItems(request.Items);
        _packFileService.SaveSyncItems(folder, items);

        return new SyncPackResponse
        {
            AllPagesProcessed = true,
            Success = items.Any(),
            Items = items
        };
    }

    public SyncPackResponse GetDependencies(Guid id, SyncPackRequest request)
    {
        // Points the dependency service at the folder of this run, which must already exist.
        request.Folder = GetSyncPackFolder(id, false);
        return _dependencyService.GetDependencies(request);
    }

    public SyncPackResponse ExportItems(Guid id, SyncPackRequest request)
    {
        request.Folder = GetSyncPackFolder(id, false);
        return _packService.ExportItems(request);
    }

    public SyncPackResponse ExportFiles(Guid id, SyncPackRequest request)
    {
        // When files are excluded, the step returns a success response instead of an error.
        if (!request.Options.IncludeFiles) return SyncPackResponseHelper.Succeed(true);

        var folder = GetSyncPackFolder(id, false);

        // LINQ ToList throws on a null source, so every option list used here must be set. Unlike
        // ExportSystemFiles, this export also applies file replacements.
        var options = new SyncPackFileOptions()
        {
            Folders = request.Options.Folders.ToList(),
            Exclusions = request.Options.SystemExclusions.ToList(),
            Replacements = request.Options.FileReplacements.ToList(),
        };

        return _packService.ExportFiles(folder, options);
    }

    public SyncPackResponse ExportSystemFiles(Guid id, SyncPackRequest request)
    {
        if (!request.Options.IncludeSystemFiles) return SyncPackResponseHelper.Succeed(true);

        var folder = GetSyncPackFolder(id, false);

        // System files use their own folder list and the shared exclusions, without replacements.
        var options = new SyncPackFileOptions()
        {
            Folders = request.Options.SystemFolders.ToList(),
            Exclusions = request.Options.SystemExclusions.ToList(),
        };

        return _packService.ExportFiles(folder, options);
    }

    public SyncPackResponse ExportMedia(Guid id, SyncPackRequest request)
    {
        // When media files are excluded, the step is skipped with a success response.
        if (!request.Options.IncludeMediaFiles) return SyncPackResponseHelper.Succeed(true);

        request.Folder = GetSyncPackFolder(id, false);
        return _packService.ExportMedia(request);
    }

    public MemoryStream PackExport(Guid id, SyncPackRequest request)
    {
        // get the folder for this request 
        request.Folder = GetSyncPackFolder(id, false);

        // Removes the processing files from the run folder before PackExport builds the stream.
        _packService.RemoveProcessingFiles(request);

        // return this to the controller 
        return _packService.PackExport(request);
    }

    /// <summary>
    /// Joins the root and the run id. The file service creates the folder only when create is true.
    /// </summary>
    private string GetSyncPackFolder(Guid id, bool create = false)
    {
        var folder = Path.Combine(_exporterRoot, id.ToString());
        if (create) _syncFileService.CreateFolder(folder);

        return folder;
    }

    /// <summary>
    /// Creates and returns the folder for an import run, so an uploaded pack can be placed there
    /// before UnpackExport.
    /// </summary>
    public string CreateImportFolder(Guid id)
        => GetSyncPackFolder(id, true);

    /// <summary>
    /// Unpacks each *.usync file in the run folder and returns how many matched. A result of 0
    /// means no pack was found.
    /// </summary>
    public int UnpackExport(Guid id)
    {
        var folder = GetSyncPackFolder(id, false);
        var files = _syncFileService.GetFiles(folder, uSyncExporter.ExportPackFilePattern);

        foreach ( var file in files)
        _packFileService.UnpackExport(file);

        return files?.Count() ?? 0;
    }

    public SyncPackResponse ValidatePack(Guid id, SyncPackRequest request)
    {
        request.Folder = GetSyncPackFolder(id, false);
        return _packService.ValidatePack(request);
    }

    public SyncPackResponse Report(Guid id, SyncPackRequest request)
    {
        request.Folder = GetSyncPackFolder(id, false);
        return _packService.ReportChanges(request);
    }

    /// <summary>
    /// Hashes the configured folders as found inside the pack, rooted at the run folder, and then
    /// returns the pack service's report of website file changes.
    /// </summary>
    public SyncPackResponse ReportFiles(Guid id, SyncPackRequest request)
    {
        request.Folder = GetSyncPackFolder(id, false);
        // Hashing must be switched on before the hash pass and the change report run.
        request.Options.IncludeFileHash = true;

        // get the pack hash
        _packService.GenerateFileHash(request, new SyncPackFileOptions()
        {
            Folders = request.Options.Folders.Select(x => MakePackFolder(request.Folder, x)).ToList(),
            Exclusions = request.Options.SystemExclusions.ToList(),

            RootFolder = request.Folder
        });

        return _packService.ReportWebsiteFileChanges(request);
    }

    /// <summary>
    /// Maps a site-relative folder into the pack folder. For example, "~/wwwroot/css" loses the
    /// tilde to become "/wwwroot/css", gets platform separators, then loses the leading separator
    /// to become "wwwroot/css", and is joined onto packFolder. Path.Combine would throw away
    /// packFolder if the part still began with a separator.
    /// </summary>
    private string MakePackFolder(string packFolder, string folder)
    {
        var relativeFolder = folder.TrimStart('~')
            .Replace('/', Path.DirectorySeparatorChar)
            .TrimStart(Path.DirectorySeparatorChar);


        return Path.Combine(packFolder, relativeFolder);
    }

    public SyncPackResponse GetReport(Guid id, SyncPackRequest request)
    {
        request.Folder = GetSyncPackFolder(id, false);

        return _packService.GetReportActions(request);
    }

    /// <summary>
    /// Clears the reported state of the run folder and then returns success.
    /// </summary>
    public SyncPackResponse CleanReport(Guid id, SyncPackRequest request)
    {
        var folder = GetSyncPackFolder(id, false);
        _packService.CleanReportedFolder(folder);

        return SyncPackResponseHelper.Succeed(true);
    }

    /// <summary>
    /// Takes the optional "name" entry from AdditionalData (empty if missing) as the restore point
    /// label. It stamps the run id on the request and adds restore_clean = true; TryAdd keeps any
    /// value the caller already supplied.
    /// </summary>
    public SyncPackResponse CreateRestorePoint(Guid id, SyncPackRequest request)
    {
        var name = request.AdditionalData.ValueOrDefault("name", string.Empty);

        request.RequestId = id;
        request.AdditionalData.TryAdd("restore_clean", true);

        request.Folder = GetSyncPackFolder(id, false);

        // This step method is synchronous, so it blocks on the asynchronous restore-point call
        // with Result.
        return _packService.CreateRestorePoint("Import Sync Pack - " + name, "Exporter", request).Result;
    }

    public SyncPackResponse Import(Guid id, SyncPackRequest request)
    {
        request.Folder = GetSyncPackFolder(id, false);
        return _packService.ImportItems(request);
    }

    [Obsolete("Second pass is done inline as part of import")]
    public SyncPackResponse ImportSecondPass(Guid id, SyncPackRequest request)
    {
        request.Folder = GetSyncPackFolder(id, false);
        return _packService.ImportItemsSecondPass(request);
    }

    public SyncPackResponse ImportFiles(Guid id, SyncPackRequest request)
    {
        request.Folder = GetSyncPackFolder(id, false);
        return _packService.ImportWebsiteFiles(request);
    }

    public SyncPackResponse ImportMedia(Guid id, SyncPackRequest request)
    {
        request.Folder = GetSyncPackFolder(id, false);
        return _packService.ImportMedia(request);
    }
    public SyncPackResponse ImportFinalize(Guid id, SyncPackRequest request)
    {
        request.Folder = GetSyncPackFolder(id, false);
        return _packService.ImportFinalize(request);
    }
    public SyncPackResponse ImportResults(Guid id, SyncPackRequest request)
    {
        // The log entry is written before the results are fetched, so the import is recorded even
        // if fetching the results then throws.
        AddLogEntry(id, request);
        
        request.Folder = GetSyncPackFolder(id, false);
        return _packService.GetImportResults(request);
    }

    /// <summary>
    /// The last cleanup step. It empties the run folder and returns success once that is done.
    /// </summary>
    public SyncPackResponse Cleaning(Guid id, SyncPackRequest request)
    {
        var folder = GetSyncPackFolder(id, false);
        _syncFileService.CleanFolder(folder);
        return SyncPackResponseHelper.Succeed(true);
    }

    /// <summary>
    /// Records a completed import in the uSync log, keyed by run id, under the request's user or
    /// "Background" when no user is set. Any exception is caught and logged as a warning, so
    /// logging cannot fail the results step.
    /// </summary>
    private void AddLogEntry(Guid id, SyncPackRequest request)
    {
        try
        {
            _logEntryService.AddEntry(new SyncLogEntry
            {
                ReferenceKey = id,
                Name = "Import Sync-Pack",
                MessageType = "exporter",
                Status = LogEntrtyStatus.Complete,
                User = request.User ?? "Background",
                Message = ""
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to add log entry");
        }
    }
}
