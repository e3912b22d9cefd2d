// Stand-in for the Umbraco 13 host: builds the real UmbracoBuilder over this site, adds MVC, the
// back-office sign-in (one user from configuration, a cookie) and the host's services, and runs
// the pipeline filters around routing.
using System.Reflection;

using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Cache;
using Umbraco.Cms.Core.Composing;
using Umbraco.Cms.Core.Configuration.Models;
using Umbraco.Cms.Core.DependencyInjection;
using Umbraco.Cms.Core.Logging;
using Umbraco.Cms.Core.Models.Membership;
using Umbraco.Cms.Core.Security;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Web.BackOffice.Controllers;
using Umbraco.Cms.Web.BackOffice.Trees;
using Umbraco.Cms.Web.Common.ApplicationBuilder;
using Umbraco.Cms.Web.Common.Site;

using IHostingEnvironment = Umbraco.Cms.Core.Hosting.IHostingEnvironment;

namespace Umbraco.Extensions;

public static class UmbracoHostExtensions
{
    public static IUmbracoBuilder CreateUmbracoBuilder(this WebApplicationBuilder builder)
    {
        builder.WebHost.UseStaticWebAssets();
        var hosting = new SiteHostingEnvironment(builder.Environment);
        var loggerFactory = LoggerFactory.Create(x => x.AddConsole());
        var typeLoader = new TypeLoader(
            new TypeFinder(loggerFactory.CreateLogger<TypeFinder>(), new DefaultUmbracoAssemblyProvider(Assembly.Load(builder.Environment.ApplicationName), loggerFactory, null), null, null),
            loggerFactory.CreateLogger<TypeLoader>());
        // Caching is off and profiling does nothing in this builder, and no database or back
        // office is added to it, unlike Umbraco's own builder.
        var umbraco = new UmbracoBuilder(builder.Services, builder.Configuration, typeLoader, loggerFactory, new NoopProfiler(), AppCaches.NoCache, hosting);

        var site = new SiteData(Path.Combine(builder.Environment.ContentRootPath, "umbraco", "Data", "site.json"));
        var trees = typeLoader.GetTypes<TreeController>()
            .Where(x => x.GetCustomAttribute<TreeAttribute>() is not null)
            .ToDictionary(x => x.GetCustomAttribute<TreeAttribute>().TreeAlias, StringComparer.OrdinalIgnoreCase);

        var services = builder.Services;
        services.AddSingleton<IHostingEnvironment>(hosting);
        services.AddSingleton(site);
        services.AddSingleton(trees);
        services.AddSingleton(SiteEntityService.Create(site));
        services.AddHttpContextAccessor();
        services.AddSingleton<IBackOfficeSecurityAccessor, SiteBackOfficeSecurity>();
        services.AddSingleton(new UmbracoApiControllerTypeCollection(() => typeLoader.GetTypes<UmbracoAuthorizedJsonController>()));
        services.AddSingleton<ILocalizedTextService>(x => new LocalizedTextService(
            new Lazy<LocalizedTextServiceFileSources>(() => new LocalizedTextServiceFileSources(
                x.GetRequiredService<ILogger<LocalizedTextServiceFileSources>>(), AppCaches.NoCache, new DirectoryInfo(hosting.LocalTempPath),
                PluginLangFiles(x.GetRequiredService<IWebHostEnvironment>().WebRootFileProvider), new EmbeddedFileProvider(typeof(Constants).Assembly, "Umbraco.Cms.Core.EmbeddedResources.Lang").GetDirectoryContents(string.Empty))),
            x.GetRequiredService<ILogger<LocalizedTextService>>()));

        services.AddControllers(x => x.Conventions.Add(new JsonBodyConvention())).AddNewtonsoftJson();
        services.AddAuthentication(Constants.Security.BackOfficeAuthenticationType)
            .AddCookie(Constants.Security.BackOfficeAuthenticationType, x => x.Events.OnRedirectToLogin = ctx =>
            {
                ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return Task.CompletedTask;
            });
        return umbraco;
    }

    /// <summary>
    /// Umbraco's UseUmbraco returns a builder that still needs WithMiddleware and WithEndpoints;
    /// this one sets up the whole pipeline and maps the back office at once.
    /// </summary>
    public static WebApplication UseUmbraco(this WebApplication app)
    {
        var filters = app.Services.GetRequiredService<IOptions<UmbracoPipelineOptions>>().Value.PipelineFilters;
        app.UseRequestLocalization("en-US");
        foreach (var filter in filters) filter.PrePipeline?.Invoke(app);

        app.UseStaticFiles();
        app.UseBackOfficeLibraries();
        app.UseRouting();
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapControllerRoute("umbraco-backoffice", "umbraco/backoffice/{area}/{controller}/{action}");
        foreach (var filter in filters) filter.Endpoints?.Invoke(app);
        app.MapBackOffice();
        return app;
    }

    /// <summary>Each add-on's App_Plugins/{name}/lang/*.xml, as the back office loads them.</summary>
    private static IEnumerable<LocalizedTextServiceSupplementaryFileSource> PluginLangFiles(IFileProvider webRoot)
        => webRoot.GetDirectoryContents("App_Plugins")
            .SelectMany(plugin => webRoot.GetDirectoryContents($"App_Plugins/{plugin.Name}/lang"))
            .Where(x => x.Name.EndsWith(".xml"))
            .Select(x => new LocalizedTextServiceSupplementaryFileSource(x, false));

    /// <summary>Binds a back-office API action's complex parameters from the JSON body.</summary>
    private class JsonBodyConvention : IActionModelConvention
    {
        public void Apply(ActionModel action)
        {
            if (!action.Controller.ControllerType.IsSubclassOf(typeof(UmbracoAuthorizedJsonController))) return;
            foreach (var parameter in action.Parameters.Where(x => !x.ParameterType.IsValueType && x.ParameterType != typeof(string)))
                parameter.BindingInfo ??= new BindingInfo { BindingSource = BindingSource.Body };
        }
    }
}

public class SiteHostingEnvironment : IHostingEnvironment
{
    private readonly IWebHostEnvironment _environment;

    public SiteHostingEnvironment(IWebHostEnvironment environment) => _environment = environment;

    public string SiteName => _environment.ApplicationName;

    public string ApplicationId => _environment.ApplicationName;

    public string ApplicationPhysicalPath => _environment.ContentRootPath;

    public string LocalTempPath => MapPathContentRoot("~/umbraco/Data/TEMP");

    public string ApplicationVirtualPath => "/";

    public bool IsDebugMode => _environment.IsDevelopment();

    public bool IsHosted => true;

    public Uri ApplicationMainUrl { get; private set; }

    public string MapPathWebRoot(string path) => Path.Combine(_environment.WebRootPath, path.TrimStart('~', '/'));

    public string MapPathContentRoot(string path) => Path.Combine(_environment.ContentRootPath, path.TrimStart('~', '/'));

    public string ToAbsolute(string virtualPath) => "/" + virtualPath.TrimStart('~', '/');

    public void EnsureApplicationMainUrl(Uri currentApplicationUrl) => ApplicationMainUrl ??= currentApplicationUrl;
}

/// <summary>The signed-in back-office user of the current request.</summary>
public class SiteBackOfficeSecurity : IBackOfficeSecurityAccessor, IBackOfficeSecurity
{
    private readonly IHttpContextAccessor _httpContextAccessor;

    public SiteBackOfficeSecurity(IHttpContextAccessor httpContextAccessor) => _httpContextAccessor = httpContextAccessor;

    public IBackOfficeSecurity BackOfficeSecurity => IsAuthenticated() ? this : null;

    /// <summary>
    /// A user is built from the sign-in name on each call, not loaded from Umbraco's user store.
    /// </summary>
    public IUser CurrentUser => IsAuthenticated()
        ? new User(new GlobalSettings()) { Name = UserName, Username = UserName, Email = UserName }
        : null;

    private string UserName => _httpContextAccessor.HttpContext.User.Identity.Name;

    /// <summary>
    /// Every signed-in user gets the super user's id here, where Umbraco gives the user's own id.
    /// </summary>
    public Attempt<int> GetUserId() => IsAuthenticated() ? Attempt.Succeed(Constants.Security.SuperUserId) : Attempt<int>.Fail();

    public bool IsAuthenticated() => _httpContextAccessor.HttpContext?.User.Identity?.IsAuthenticated is true;

    /// <summary>
    /// Any non-null user passes for any section; Umbraco checks the user's allowed sections.
    /// </summary>
    public bool UserHasSectionAccess(string section, IUser user) => user is not null;
}
