/*
 * The reply for one step of a run. It says whether the export is complete and gives the step, page
 * and folder to use next, with the inner pack response and the progress across all steps.
 */
using System;

using Newtonsoft.Json;

using uSync.Expansions.Core;
using uSync.Expansions.Core.Models;

namespace uSync.Exporter;

[JsonObject(NamingStrategyType = typeof(Newtonsoft.Json.Serialization.CamelCaseNamingStrategy))]
public class ExporterResponse
{
    public Guid Id { get; set; }
    public bool ExportComplete { get; set; }

    public string Name { get; set; }

    public int StepIndex { get; set; }
    public int NextPage { get; set; }
    public string NextFolder { get; set; }

    public SyncPackResponse Response { get; set; }

    public SyncStepsProgress Progress { get; set; }

}
