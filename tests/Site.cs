using System.Diagnostics;
using System.Text;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Exporter.Tests;

/// <summary>The example site started as a user starts it, on a copy of its folder, with a signed-in client.</summary>
public class Site : IDisposable
{
    public const string Api = "/umbraco/backoffice/usync/usyncnuexporterapi/";
    public const string Host = "/umbraco/backoffice/host/";
    public static readonly string Example = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../example"));

    private readonly Process _process;

    public Site(params string[] settings)
    {
        foreach (var file in Directory.GetFiles(Example, "*", SearchOption.AllDirectories)
            .Select(x => Path.GetRelativePath(Example, x))
            .Where(x => !x.StartsWith("bin") && !x.StartsWith("obj") && !x.Contains("TEMP")))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Root, file)));
            File.Copy(Path.Combine(Example, file), Path.Combine(Root, file));
        }

        var configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/')));
        _process = Process.Start(new ProcessStartInfo("dotnet",
            [Path.Combine(Example, "bin", configuration, "net8.0", "Example.dll"), "--contentRoot", Root, "--urls", "http://127.0.0.1:0", .. settings])
        {
            RedirectStandardOutput = true,
        });
        var started = new TaskCompletionSource<string>();
        _process.OutputDataReceived += (_, e) =>
        {
            if (e.Data?.Contains("Now listening on: ") is true) started.TrySetResult(e.Data.Split("on: ")[1]);
        };
        _process.BeginOutputReadLine();
        Url = new Uri(started.Task.WaitAsync(TimeSpan.FromSeconds(60)).Result);

        Client = new HttpClient { BaseAddress = Url };
        Client.PostAsync(Host + "login", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["username"] = "admin@example.com",
            ["password"] = "exporter-example",
        })).Result.EnsureSuccessStatusCode();
    }

    public string Root { get; } = Directory.CreateTempSubdirectory("exporter-site").FullName;

    public Uri Url { get; }

    public HttpClient Client { get; }

    public JToken Get(string path) => Read(Client.GetAsync(path).Result);

    public JToken Post(string path, object body)
        => Read(Client.PostAsync(path, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")).Result);

    public static JToken Read(HttpResponseMessage response)
        => JToken.Parse(response.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result);

    public void Dispose()
    {
        _process.Kill(true);
        _process.WaitForExit();
        Directory.Delete(Root, true);
    }
}

public class DefaultSite() : Site();

public class ImportDisabledSite() : Site("--uSync:Exporter:Settings:ImportDisabled=true", "--uSync:Exporter:Settings:PageSize=1", "--uSync:Exporter:Settings:MaxRequestBodySize=100000");

public class DisabledSite() : Site("--uSync:Exporter:Settings:Enabled=false");
