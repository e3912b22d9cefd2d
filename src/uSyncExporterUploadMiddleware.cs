/*
 * Prepares exporter API requests for large uploads. On any server that is not IIS, it sets the
 * request body size limit from options and turns on buffering so the body can be read more than
 * once. It then passes the request on.
 */
using System.Threading.Tasks;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Options;

using uSync.Exporter.Options;

namespace uSync.Exporter;

public class uSyncExporterUploadMiddleware
{
    private readonly RequestDelegate _next;
    private uSyncExporterOptions _exporterOptions;
    private readonly bool _isOnKestrel;

    public uSyncExporterUploadMiddleware(
        Microsoft.AspNetCore.Hosting.Server.IServer server,
        IOptions<uSyncExporterOptions> exporterOptions, 
        RequestDelegate next)
    {
        _exporterOptions = exporterOptions.Value;
        _next = next;

        // A server whose type name starts with "IIS" skips the body changes; every other server,
        // Kestrel included, takes the other branch.
        _isOnKestrel = !server.GetType().Name.StartsWith("IIS");
    }

    public async Task InvokeAsync(HttpContext context)
    {
        if (_isOnKestrel)
        {
            var maxRequestBodySize = context.Features.Get<IHttpMaxRequestBodySizeFeature>();

            // The limit can only change before the body is read; once it is read-only it is left
            // as is.
            if (!maxRequestBodySize.IsReadOnly)
            {

                // A configured 0 means no limit, and null removes the cap. Any other value, such
                // as 500000000, becomes the cap in bytes.
                if (_exporterOptions.MaxRequestBodySize != 0)
                {
                    maxRequestBodySize.MaxRequestBodySize = _exporterOptions.MaxRequestBodySize;
                }
                else
                {
                    maxRequestBodySize.MaxRequestBodySize = null;
                }
            }

            context.Request.EnableBuffering();
        }

        // Call the next delegate/middleware in the pipeline.
        await _next(context);
    }
}
