/*
 * Exposes back-office JSON endpoints that run sync-pack export, report and import as a series of
 * short requests. Each call is handled by ProcessExporterSteps. It picks one step from a fixed
 * list by the request's step index and runs it against the exporter service with a shared job id.
 * IncrementPage and IncrementStep then work out where the next call should resume, and the
 * response hands that back to the client. Options read in the constructor set the handler set,
 * page size, folder rules and whether report and import are allowed at all. Uploads save the pack
 * under a new id, unpack it and return that id with an item count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Hosting;
using Umbraco.Cms.Core.Security;
using Umbraco.Cms.Web.Common.Attributes;
using Umbraco.Cms.Web.BackOffice.Controllers;
using Umbraco.Extensions;

using uSync.BackOffice.Hubs;
using uSync.BackOffice.SyncHandlers;
using uSync.BackOffice.SyncHandlers.Models;

using uSync.Core;
using uSync.Core.Sync;
using uSync.Core.Dependency;

using uSync.Exporter.Options;
using uSync.Exporter.Services;

using uSync.Expansions.Core;
using uSync.Expansions.Core.Extensions;
using uSync.Expansions.Core.ItemManagers;
using uSync.Expansions.Core.Models;
using uSync.Expansions.Core.Services;

namespace uSync.Exporter.Controllers
{
    [PluginController("uSync")]
    [Authorize(Policy = "TreeAccessuSync")]
    public class uSyncNuExporterApiController : UmbracoAuthorizedJsonController
    {
        /// <summary>
        /// Used to build a HubClientService per request, so steps and uploads can push progress to
        /// the one browser client named by ClientId.
        /// </summary>
        private readonly IHubContext<SyncHub> _hubContext;

        private readonly IBackOfficeSecurityAccessor _backOfficeSecurityAccessor;
        private readonly CompleteManager _completeManager;

        private readonly SyncExporterService _exporterService;
        private readonly SyncHandlerService _handlerService;
        private readonly SyncItemManagerCollection _itemManagers;

        /// <summary>
        /// The order of each list is the run order, because a request's StepIndex selects an entry
        /// by position.
        /// </summary>
        private List<ExporterStep> _exportSteps { get; set; }
        private List<ExporterStep> _reportSteps { get; set; }
        private List<ExporterStep> _importSteps { get; set; }

        /// <summary>
        /// Read once at construction; when true, ReportPack and ImportPack throw before any step
        /// runs.
        /// </summary>
        private bool _disableImport;

        private uSyncExporterOptions _options;

        public uSyncNuExporterApiController(
            IHubContext<SyncHub> hubContext,
            IOptions<uSyncExporterOptions> options,
            IHostingEnvironment hostingEnvironment,
            CompleteManager completeManager,
            SyncItemManagerCollection itemManagers,
            SyncExporterService exporterService,
            SyncHandlerService handlerService,
            IBackOfficeSecurityAccessor backOfficeSecurityAccessor)
        {
            _hubContext = hubContext;
            _options = options.Value;
            _completeManager = completeManager;
            _itemManagers = itemManagers;
            _exporterService = exporterService;
            _handlerService = handlerService;
            _disableImport = _options.ImportIsDisabled();

            // Must come after _exporterService is assigned, because each step captures one of its
            // methods as a delegate and a method group on a null reference would throw.
            InitializeSteps();

            _backOfficeSecurityAccessor = backOfficeSecurityAccessor;
        }

        /// <summary>
        /// The step named "RestorePoint" is matched by its name string in IncrementStep and
        /// ProcessExporterSteps, so renaming it here would stop it from being skipped when no
        /// restore point is wanted.
        /// </summary>
        public void InitializeSteps()
        {
            _exportSteps = new List<ExporterStep>
            {
                new ExporterStep("Calculate", "icon-settings usync-cogs", _exporterService.GetAllItems),
                new ExporterStep("Dependencies", _exporterService.GetDependencies),
                new ExporterStep("Export", "icon-box", _exporterService.ExportItems),
                new ExporterStep("Files", _exporterService.ExportFiles),
                new ExporterStep("System", _exporterService.ExportSystemFiles),
                new ExporterStep("Media", "icon-pictures-alt-2", _exporterService.ExportMedia),
            };

            _reportSteps = new List<ExporterStep>
            {
                new ExporterStep("Validate", "icon-plugin", _exporterService.ValidatePack),
                new ExporterStep("Items", "icon-script-alt",  _exporterService.Report),
                new ExporterStep("Files", "icon-script",  _exporterService.ReportFiles),
                new ExporterStep("Check", "icon-slideshow" , _exporterService.GetReport),
                new ExporterStep("Clean", "icon-brush-alt-2" , _exporterService.CleanReport)
            };

            _importSteps = new List<ExporterStep>
            {
                new ExporterStep("Validate", "icon-plugin", _exporterService.ValidatePack),
                new ExporterStep("RestorePoint", "icon-pushpin", _exporterService.CreateRestorePoint),
                new ExporterStep("Files", "icon-script-alt", _exporterService.ImportFiles),
                new ExporterStep("Media", "icon-pictures-alt-2", _exporterService.ImportMedia),
                new ExporterStep("Import", "icon-box", _exporterService.Import),
                new ExporterStep("Finalize", "icon-box", _exporterService.ImportFinalize),
                new ExporterStep("Report", "icon-slideshow", _exporterService.ImportResults),
                new ExporterStep("Clean", "icon-brush-alt-2", _exporterService.Cleaning),
            };
        }

        /// <summary>
        /// Always returns true, so a successful call only shows that the controller is reachable
        /// and the caller passes the authorization policy.
        /// </summary>
        [HttpGet]
        public bool GetApi()
            => true;

        [HttpGet]
        public bool IsLicenced()
            => _completeManager.IsValid(uSyncExporter.AppAlias, uSyncExporter.AppVersion);

        /// <summary>
        /// Version comes from the assembly that defines uSyncExporter; the include flags echo the
        /// server options.
        /// </summary>
        [HttpGet]
        public ExporterSettings GetSettings()
            => new ExporterSettings
            {
                Version = typeof(uSyncExporter).Assembly.GetName().Version.ToString(),
                IncludeMedia = _options.IncludeMedia,
                IncludeFiles = _options.IncludeFiles,
                IncludeLinked = _options.IncludeLinked,
            };


        /// <summary>
        /// Returns nothing when the licence check fails. Otherwise it lists the handlers of the
        /// configured set that have an entity type, grouped by config group, with groups in
        /// descending key order.
        /// </summary>
        [HttpGet]
        public IEnumerable<ExportGroup> GetExporters()
        {
            if (!IsLicenced()) return Enumerable.Empty<ExportGroup>();

            var handlerSet = GetSetName();

            var groups = new List<ExportGroup>();

            // Handlers with a blank EntityType are dropped here, because everything below looks up
            // item managers by entity type.
            var handlerDetails = _handlerService.GetHandlers(handlerSet, "All", HandlerActions.Export)
                .Select(x => new
                {
                    group = x.GetConfigGroup(),
                    handler = x.Handler
                })
                .Where(x => string.IsNullOrWhiteSpace(x.handler.EntityType) == false)
                .ToList();

            foreach (var section in handlerDetails
                .GroupBy(x => x.group)
                .OrderByDescending(x => x.Key))
            {
                var groupItems = new ExportGroup(section.Key);

                var exporters = new List<ExportOptions>();

                // Handlers are visited by Priority. The final list is re-sorted by Name, and since
                // LINQ OrderBy is stable, Priority only decides the order of handlers with equal
                // names.
                foreach (var handler in section
                    .Select(x => x.handler)
                    .OrderBy(x => x.Priority))
                {
                    var manager = _itemManagers.GetByEntityType(handler.EntityType);
                    // A handler is left out when no item manager serves its entity type or the
                    // manager returns no sync info. For example, a group of three handlers where
                    // one lacks a manager yields two exporters.
                    if (manager is not null)
                    {
                        var syncSectionType = manager.GetSyncInfo(handler.EntityType);
                        if (syncSectionType is not null)
                        {
                            exporters.Add(new ExportOptions()
                            {
                                Icon = handler.Icon,
                                Name = handler.Name,
                                Type = syncSectionType.TreeAlias,
                                EntityType = handler.EntityType,
                                Section = syncSectionType.SectionAlias,
                                BlockContainers = syncSectionType.DoNotPickContainers,
                                View = !string.IsNullOrWhiteSpace(syncSectionType.PickerView)
                                    ? syncSectionType.PickerView
                                    : ExportOptions.DefaultView
                            });
                        }
                    }
                }

                // Groups that end up with no usable exporter are not returned at all, rather than
                // being sent as empty groups.
                if (exporters.Count > 0)
                {
                    groupItems.Exporters = exporters.OrderBy(x => x.Name);
                    groups.Add(groupItems);
                }
            }

            return groups;
        }


        /// <summary>
        ///  gets the actual udi, for the 'selected' items, when we have 
        ///  sent an ID + entity type from the grid selector.
        ///  
        ///  basically, take the id we *soo* have, and get the actual sync udi.
        /// </summary>
        /// <param name="exportItems"></param>
        /// <returns></returns>
        [HttpPost]
        public IEnumerable<SyncItem> GetSyncItems(IEnumerable<ExportInfo> exportItems)
        {
            // Items whose Udi cannot be resolved are skipped silently. For example, three items
            // with two unresolved give a one-item result, and if none resolve the method throws
            // instead of returning an empty list.
            var syncItems = new List<SyncItem>();
            if (exportItems is null) throw new ArgumentNullException(nameof(exportItems), "No export items to sync");

            foreach (var exportItem in exportItems)
            {
                var (name, udi) = GetNameAndUdi(exportItem);

                if (udi is not null)
                {
                    // add to the sync items 
                    var syncItem = new SyncItem()
                    {
                        Udi = udi,
                        Flags = GetFlags(exportItem),
                        Name = name
                    };

                    syncItems.Add(syncItem);
                }
            }

            if (syncItems.Count == 0)
                throw new InvalidDataException("No items have been found to sync");

            return syncItems;
        }

        /// <summary>
        /// When the client sent a Udi, its own name and Udi are returned unchanged. Otherwise the
        /// entity is looked up by Id through the entity type's manager, with blank section and tree
        /// aliases. A missing manager gives (Name, null) and a missing entity gives (null, null),
        /// and both count as unresolved in GetSyncItems.
        /// </summary>
        private (string, Udi) GetNameAndUdi(ExportInfo exportItem)
        {
            if (exportItem.Udi is null)
            {
                var manager = _itemManagers.GetByEntityType(exportItem.EntityType);
                if (manager is not null)
                {
                    var item = manager.GetEntity(new SyncTreeItem { SectionAlias = "", TreeAlias = "", Id = exportItem.Id.ToString() });
                    return (item?.Name, item?.Udi);
                }
            }

            return (exportItem.Name, exportItem.Udi);
        }

        private DependencyFlags GetFlags(ExportInfo info)
        {
            // Starts from no flags and adds one flag per true option. For example, IncludeChildren
            // and IncludeMedia together give exactly those two flags.
            DependencyFlags flags = 0;
            if (info.IncludeAncestors) flags = flags.Add(DependencyFlags.IncludeAncestors);
            if (info.IncludeChildren) flags = flags.Add(DependencyFlags.IncludeChildren);
            if (info.IncludeDependencies) flags = flags.Add(DependencyFlags.IncludeDependencies);
            if (info.IncludeMedia) flags = flags.Add(DependencyFlags.IncludeMedia);
            if (info.IncludeConfig) flags = flags.Add(DependencyFlags.IncludeConfig);
            if (info.IncludeLinked) flags = flags.Add(DependencyFlags.IncludeLinked);
            if (info.IncludeViews) flags = flags.Add(DependencyFlags.IncludeViews);

            return flags;
        }

        private ExporterResponse ProcessExporterSteps(IList<ExporterStep> steps, ExporterRequest request)
        {
            // An index at or past the end of the list runs nothing and just reports completion.
            if (request.StepIndex < steps.Count)
            {
                // The first call gets a new job id, and it is returned in the response so later
                // calls keep working on the same job.
                if (request.Id == Guid.Empty) request.Id = Guid.NewGuid();

                // Falls back to "Admin" when any link in the chain to the current user is null.
                request.Request.User = _backOfficeSecurityAccessor?.BackOfficeSecurity?.CurrentUser?.Username ?? "Admin";

                // Runs on every call, so server options always replace whatever handler set, page
                // size and folder settings the client sent.
                UpdateRequestFromConfig(request.Request);

                request.Request.AdditionalData["name"] = request.Name ?? "sync-pack.file";
                // Callbacks are rebuilt per call, bound to this request's ClientId.
                request.Request.Callbacks = new HubClientService(_hubContext, request.ClientId).Callbacks();

                var step = steps[request.StepIndex];

                var exportResponse = new ExporterResponse { StepIndex = request.StepIndex };
                exportResponse.Response = step.Step(request.Id, request.Request);

                // If the step returns no items, the request's items are echoed back so the client
                // still has the list for its next call.
                if (exportResponse.Response.Items is null || exportResponse.Response.Items.Any() == false)
                {
                    exportResponse.Response.Items = request.Request.Items;
                }

                exportResponse.Id = request.Id;
                exportResponse.NextFolder = exportResponse.Response.NextFolder;

                // Both helpers write NextPage, and IncrementStep resets it to 0 whenever it moves
                // to another step.
                IncrementPage(exportResponse, request.Request.PageNumber);
                IncrementStep(steps, exportResponse, request.CreateRestore);

                // Progress is measured over the same steps the paging walks, so when no restore
                // point is requested the RestorePoint step is left out of the list and of the step
                // index counted in it, and the bar can still reach its end.
                var progressSteps = steps.Where(x => request.CreateRestore || x.Name != "RestorePoint");
                // Counts the steps before the new index, leaving out RestorePoint when it is
                // skipped. For example, an import moving to Files (index 2) without a restore
                // point counts only Validate, giving 1 of 7.
                var progressIndex = progressSteps.Count(x => steps.IndexOf(x) < exportResponse.StepIndex);
                exportResponse.Progress = SyncStepProgressHelper.UpdateProgress(progressSteps, progressIndex);

                return exportResponse;
            }

            return new ExporterResponse { ExportComplete = true };
        }

        [HttpPost]
        public ExporterResponse CreateExport(ExporterRequest request)
            => ProcessExporterSteps(_exportSteps, request);

        [HttpPost]
        public async Task<FileStreamResult> GetExport(ExporterRequest request)
        {
            // The pack is built from the job folder for request.Id; a null stream makes the
            // endpoint return a null result instead of a file.
            var fileStream = _exporterService.PackExport(request.Id, request.Request);
            if (fileStream is not null)
            {
                // The download name is the request name plus the pack extension; Name is not
                // defaulted here as it is in ProcessExporterSteps.
                var filename = $"{request.Name}.{uSyncExporter.ExportPackExtension}";
                var contentType = "application/x-zip-compressed";

                return new FileStreamResult(fileStream, contentType)
                {
                    FileDownloadName = filename
                };
            }

            return await Task.FromResult<FileStreamResult>(null);
        }

        private void IncrementStep(IList<ExporterStep> steps, ExporterResponse exportResponse, bool createRestore)
        {
            // The step advances only after its last page. The loop then skips RestorePoint when no
            // restore point was asked for. For example, after import Validate (index 0) the index
            // goes 1, then 2 (Files), with NextPage reset to 0.
            if (exportResponse.Response.AllPagesProcessed)
            {
                do
                {
                    exportResponse.StepIndex++;
                    exportResponse.NextPage = 0;

                } while (exportResponse.StepIndex < steps.Count
                            && createRestore == false
                            && steps[exportResponse.StepIndex].Name == "RestorePoint");
            }

            // This also covers a skipped RestorePoint being the last entry, which pushes the index
            // past the end.
            if (exportResponse.StepIndex >= steps.Count)
            {
                exportResponse.ExportComplete = true;
            }
        }

        private void IncrementPage(ExporterResponse exporterResponse, int currentPage)
        {
            // Moves to the next page unless the step is finished or asked for paging to restart;
            // for example, page 3 gives 4, while ResetPaging gives 0.
            if (exporterResponse.Response.AllPagesProcessed || exporterResponse.Response.ResetPaging)
            {
                exporterResponse.NextPage = 0;
                return;
            }

            exporterResponse.NextPage = currentPage + 1;
        }

        /// <summary>
        ///  upload the actual zip file. 
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public async Task<UploadInfo> UploadFile()
        {
            // Only the first uploaded file is read; clientId picks which browser gets the progress
            // message.
            var file = Request.Form.Files[0];
            var clientId = Request.Form["clientId"];

            // A zero-length file is rejected with UnsupportedMediaTypeException.
            if (file.Length > 0)
            {

                var id = Guid.NewGuid();
                var folderLocation = _exporterService.CreateImportFolder(id);

                // The client's file name is parsed and then discarded; the saved name below is
                // random, so nothing from the upload goes into the path.
                _ = System.Net.Http.Headers.ContentDispositionHeaderValue.Parse(file.ContentDisposition).FileName;
                var savedName = Path.Combine(folderLocation, $"{Path.GetRandomFileName()}.{uSyncExporter.ExportPackExtension}");

                // The using block closes the file before UnpackExport reads it from the import
                // folder.
                using (var stream = new FileStream(savedName, FileMode.Create))
                {
                    await file.CopyToAsync(stream);
                }

                var hubClient = new HubClientService(_hubContext, clientId);
                // A single progress message, 1 of 10, is sent before unpacking.
                hubClient.PostUpdate("Running report", 1, 10);

                var count = _exporterService.UnpackExport(id);

                return new UploadInfo() {  Id = id, ItemCount = count };
            }

            throw new UnsupportedMediaTypeException("No", null);
        }

        /// <summary>
        /// Serialized in camelCase, so the client receives id and itemCount.
        /// </summary>
        [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
        public class UploadInfo
        {
            public Guid Id { get; set; }
            public int ItemCount { get; set; }
        }

        [HttpPost]
        public ExporterResponse ReportPack(ExporterRequest request)
        {
            // Checked before any step runs, so a disabled site never validates or reports on an
            // uploaded pack.
            if (_disableImport) throw new NotSupportedException("Import is disabled");
            return ProcessExporterSteps(_reportSteps, request);
        }

        [HttpPost]
        public ExporterResponse ImportPack(ExporterRequest request)
        {
            if (_disableImport) throw new NotSupportedException("Import is disabled");
            return ProcessExporterSteps(_importSteps, request);
        }

        private void UpdateRequestFromConfig(SyncPackRequest request)
        {
            request.HandlerSet = GetSetName();
            // Page size always comes from the server options, whatever the client requested.
            request.PageSize = _options.PageSize;

            // Created when missing, because the folder and exclusion lines below dereference it.
            if (request.Options is null) request.Options = new SyncPackOptions();

            // if the no folder option is false, 
            // then we are adding an override for any Virtual folders.
            if (_options.NoFolder == false)
            {
                // Before we start. we check to see if we have any extra folders 
                var extraFolders = _options.AdditionalFolders.ToDelimitedList(",");

                // exclusions - allows us to override any of the files deemed unsafe
                var exclusions = _options.Exclusions.ToDelimitedList(",");

                // replacements - to be able to swap items inside of files. 
                var replacements = _options.Replacements.ToDelimitedList(",");

                // we do a merge & clean - this merges those values from the options, 
                // in with the ones sent from the browser (the defaults)

                request.Options.Folders.MergeAndClean(extraFolders, false);
                // Exclusions merge with the client's list, with the flag set differently from the
                // folder merge above.
                request.Options.SystemExclusions.MergeAndClean(exclusions, true);
                // Replacements are not merged; the configured list replaces whatever the client
                // sent.
                request.Options.FileReplacements = replacements;
            }
            else
            {
                // if we have turned off the virtual folders, then we just 
                // zero out the list, this gets us back to just the uSync folder
                request.Options.Folders = new List<string>();
            }
        }

        /// <summary>
        /// The same configured set feeds both GetExporters and every step request, so the exporters
        /// offered match the handlers the steps use.
        /// </summary>
        private string GetSetName() => _options.HandlerSet;
    }
}
