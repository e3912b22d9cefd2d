/*
 * The request for one step of a run: run id, name, step index, restore flag, the inner pack
 * request and the client id.
 */
using System;

using Newtonsoft.Json;

using uSync.Expansions.Core;

namespace uSync.Exporter;

[JsonObject(NamingStrategyType = typeof(Newtonsoft.Json.Serialization.CamelCaseNamingStrategy))]
public class ExporterRequest
{
    public Guid Id { get; set; }
    public string Name { get; set; }

    public int StepIndex { get; set; }

    public bool CreateRestore { get; set; }

    public SyncPackRequest Request { get; set; }
    public string ClientId { get; set; }
}
