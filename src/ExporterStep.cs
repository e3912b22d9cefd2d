/*
 * A named step, with an optional icon, whose work is a delegate that takes a run id and a pack
 * request and returns a pack response.
 */
using System;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

using uSync.Expansions.Core;
using uSync.Expansions.Core.Models;

namespace uSync.Exporter;

[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class ExporterStep : SyncStepBase
{
    public ExporterStep(
        string name,
        Func<Guid, SyncPackRequest, SyncPackResponse> step) : base(name)
    {
        Step = step;
    }

    public ExporterStep(
        string name,
        string icon,
        Func<Guid, SyncPackRequest, SyncPackResponse> step) : base(name, icon)
    {
        Step = step;
    }

    /// <summary>
    /// A delegate cannot be serialized, so JsonIgnore leaves it out when a step is written to JSON.
    /// </summary>
    [JsonIgnore]
    public Func<Guid, SyncPackRequest, SyncPackResponse> Step { get; set; }

}
