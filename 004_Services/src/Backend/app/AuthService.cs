/*
 * Builds and runs the web host for the backend, either blocking through CreateAndRun or as a
 * Topshelf service through Start and Stop. CreateHostBuilder layers configuration (an in-memory
 * JSON string for tests, otherwise platform JSON files read from an optional secrets directory).
 * It replaces the default logging with Serilog and registers services through ConfigureServices.
 * It then assembles the middleware pipeline, with API endpoints first and the React single-page
 * app as the final fallback. The static Create* helpers choose each repository from the
 * StorageScheme configuration keys and share one database StorageService among all storages that
 * use it.
 */
using Asp.Versioning.ApiExplorer;
using AdStorage;
using AdStorage.AdRepository;
using Guardant;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Authentication.Negotiate;
using Microsoft.AspNetCore.Authorization.Infrastructure;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.SpaServices;
using Microsoft.AspNetCore.SpaServices.ReactDevelopmentServer;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using TelreRex.Enterprise.Api.EventsHandling;
using TelreRex.Enterprise.App.Metrics;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Localization;
using TelreRex.Enterprise.Services;
using TelreRex.Enterprise.Services.ChannelsReserving;
using TelreRex.Enterprise.Services.EventsHandling;
using TelreRex.Enterprise.Services.Servers;
using TelreRex.Enterprise.Services.Storages;
using TelreRex.Enterprise.Services.UsersActions;
using TelreRex.Enterprise.Storage;
using Prometheus;
using Serilog;
using Serilog.Sinks.Elasticsearch;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using Topshelf;
using Topshelf.Runtime;
using ErrorsMessages = TelreRex.Enterprise.Localization.Reporters.ErrorsMessages;

namespace TelreRex.Enterprise.App;

public partial class AuthService : SingleInstanceApplication
{
    /// <summary>
    /// Fixed identifier passed to the SingleInstanceApplication base constructor; both constructors
    /// end up using it.
    /// </summary>
    private static readonly Guid AppGuid = Guid.Parse("ee9d6cf2-e5bc-4868-9ba9-0ae2d114e75d");
    /// <summary>
    /// Cancelled by Stop to end the wait in Start's background task. Start also checks it
    /// afterwards to tell a shutdown requested through Stop from one the host started by itself.
    /// </summary>
    private readonly CancellationTokenSource _serviceLifetime = new();
    /// <summary>
    /// Static and read each time Configure builds the pipeline; while it is false, neither the
    /// Swagger JSON endpoints nor the UI are added.
    /// </summary>
    private static bool _useSwagger;
    
    public AuthService() : base(AppGuid) { }
    
    /// <summary>
    /// The HostSettings argument is ignored, so this behaves exactly like the parameterless
    /// constructor.
    /// </summary>
    public AuthService(HostSettings parameters) : this() { }

    /// <summary>
    /// Blocking entry point: InitMetrics runs before Run, so a missing metric service stops the
    /// process before it listens, and the using disposes the host once Run returns.
    /// </summary>
    public static void CreateAndRun()
    {
        using IWebHost server = CreateHostBuilder().Build();
        InitMetrics(server.Services);
        server.Run();
    }

    /// <summary>
    /// Non-blocking entry point that returns true once the host is listening. A failure in
    /// InitMetrics or server.Start disposes the host and rethrows, so the caller sees the start
    /// fail.
    /// </summary>
    public bool Start(HostControl hostControl)
    {
        IWebHost server = CreateHostBuilder().Build();
        try
        {
            InitMetrics(server.Services);
            server.Start();
        }
        catch
        {
            server.Dispose();
            throw;
        }
        // Watches the running host on the thread pool: the wait ends when the host shuts itself
        // down or when Stop cancels the token.
        Task.Run(async () =>
        {
            try
            {
                await server.WaitForShutdownAsync(_serviceLifetime.Token).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // GetService returns null when no logger is registered, so the ?. skips logging
                // instead of throwing a second exception inside the catch.
                server.Services.GetService<ILogger<AuthService>>()?.LogError(exception, exception.Message);
            }
            finally
            {
                // The host is disposed here on every path, which is why Stop never disposes it.
                server.Dispose();
            }
            // If the token was never cancelled, the host ended without Stop being called, so
            // Topshelf is told to stop the service. This keeps the service state in line with the
            // dead host.
            if (!_serviceLifetime.IsCancellationRequested)
                hostControl.Stop();
        });
        return true;
    }

    /// <summary>
    /// Only signals cancellation and returns at once; the shutdown and disposal finish on the
    /// background task started in Start.
    /// </summary>
    public void Stop()
    {
        _serviceLifetime.Cancel();
    }

    /// <summary>
    /// Lets tests build the same host; a non-null customJsonConfig replaces the secrets directory
    /// and platform files as the configuration added by this builder.
    /// </summary>
    public static IWebHostBuilder CreateWebHostBuilderForTests(string customJsonConfig = null) => CreateHostBuilder(customJsonConfig);

    private static IWebHostBuilder CreateHostBuilder(string customJsonConfig = null)
    {
        var builder = WebHost.CreateDefaultBuilder();

        builder.ConfigureAppConfiguration((_, configuration) =>
        {
            // Defaults from CreateDefaultBuilder stay in place, and the early return skips every
            // file-based source below.
            if (customJsonConfig != null)
            {
                configuration.AddJsonStream(new MemoryStream(Encoding.UTF8.GetBytes(customJsonConfig)));
                return;
            }

            var isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

            var secretsDir = isWindows
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torlarex", "Domination Management Server")
                : "/var/cache/torlarex/DominationManagementServer";

            // SetFileProvider applies to file sources added after it. This means the platform JSON
            // file below is then looked up inside the secrets directory rather than the content
            // root. Because AddJsonFile without the optional flag requires the file, an existing
            // secrets directory must contain it.
            if (Directory.Exists(secretsDir))
                configuration.SetFileProvider(new CompositeFileProvider(
                    new[]
                    {
                        new PhysicalFileProvider(secretsDir)
                    }
                ));

            // Linux is checked first and returns. On a platform that is neither Linux nor Windows,
            // no platform file is added.
            bool isLinux = RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
            if (isLinux)
            {
                configuration.AddJsonFile("appsettings.linux.json");
                return;
            }

            if (isWindows)
                configuration.AddJsonFile("appsettings.windows.json");
        });

        // Removing the default providers leaves Serilog, added just below, as the only log output.
        builder.ConfigureLogging(loggingConfiguration => loggingConfiguration.ClearProviders());

        builder.ConfigureServices((hostingContext, services) => services.AddSerilog(loggerConfiguration =>
        {
            loggerConfiguration
                .ReadFrom
                .Configuration(hostingContext.Configuration);
                
            // A URI from the environment or from configuration adds an Elasticsearch sink on top
            // of the sinks that Serilog reads from configuration. With no URI, only those
            // configured sinks are used.
            string elasticUriString = GetElasticUriString(hostingContext);
            if (elasticUriString != null)
            {
                // The Uri constructor throws on a malformed string, which fails while the logger
                // is being built.
                var uri = new Uri(elasticUriString);
                loggerConfiguration
                    .WriteTo.Elasticsearch(
                        new ElasticsearchSinkOptions(uri)
                        {
                            IndexFormat = $"{hostingContext.Configuration["ApplicationName"]}-logs" +
                                          $"-{Environment.MachineName}" +
                                          $"-{hostingContext.HostingEnvironment.EnvironmentName.ToLower().Replace(".", "-")}",
                            AutoRegisterTemplate = true,
                            NumberOfShards = 2,
                            NumberOfReplicas = 1
                        }
                    );
            }
        }));

        builder.ConfigureServices(ConfigureServices);

        builder.Configure(Configure);
        return builder;

        // Order matters here. Routing must precede authentication and authorization so they see
        // the chosen endpoint, and the SPA comes last so it only handles requests that no endpoint
        // matched.
        void Configure(WebHostBuilderContext env, IApplicationBuilder app)
        {
            if (env.HostingEnvironment.IsDevelopment())
                app.UseDeveloperExceptionPage();

            if (_useSwagger)
            {
                app.UseSwagger();
                app.UseSwaggerUI(options =>
                {
                    // Resolved inside the options callback, with one Swagger endpoint per API
                    // version group. If the provider is not registered, the UI lists no documents.
                    var apiVersionDescriptionProvider = app.ApplicationServices.GetService<IApiVersionDescriptionProvider>();
                    if (apiVersionDescriptionProvider != null)
                        foreach (ApiVersionDescription description in apiVersionDescriptionProvider.ApiVersionDescriptions)
                            options.SwaggerEndpoint($"/swagger/{description.GroupName}/swagger.json", description.GroupName.ToUpperInvariant());
                });
            }

            // Placed first so that every response produced later in the pipeline can be
            // compressed.
            app.UseResponseCompression();
            app.UseRouting();
            app.UseAuthentication();
            app.UseAuthorization();
            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
                endpoints.MapHub<EventsHandlingHub>("/hub/EventsHandling");
                endpoints.MapMetrics("/metrics");
            });

            // Requests that no controller, hub or metrics route matched fall through to the
            // default document, then to static SPA files, and finally to UseSpa.
            app.UseDefaultFiles();
            app.UseSpaStaticFiles();
            app.UseSpa(spa =>
            {
                if (env.HostingEnvironment.IsDevelopment())
                {
                    // In development the React sources sit in "web-enterprise" next to the content
                    // root; for example, /src/Backend/app gives /src/Backend/web-enterprise. At a
                    // filesystem root GetParent returns null, so the content root itself is used.
                    DirectoryInfo? parent = Directory.GetParent(env.HostingEnvironment.ContentRootPath) ?? new DirectoryInfo(env.HostingEnvironment.ContentRootPath);
                    spa.Options.SourcePath = Path.Combine(parent.FullName, "web-enterprise");
                    // Runs the "start" npm script and proxies SPA requests to that development
                    // server.
                    spa.UseReactDevelopmentServer("start");
                }

                else
                    spa.Options.SourcePath = Path.Join(env.HostingEnvironment.ContentRootPath, "AdminApp");
            });
        }
    }

    /// <summary>
    /// "DB" serves users and roles from the shared database object, and "AD" reads the domain
    /// configuration and builds the directory repository. Any other value, including a missing key,
    /// gives in-memory debug repositories. The debug roles repository receives its own new
    /// DebugServersRepository, separate from the one CreateServersRepositories makes.
    /// </summary>
    private static (IUsersRepository UsersRepository,
                    IRolesRepository RolesRepository)
        CreateUsersRepositories(IConfiguration configuration,
                                ILoggerFactory loggerFactory,
                                Lazy<StorageService> database,
                                Lazy<DomainConfiguration> domainConfiguration)
    {
        switch (configuration["StorageScheme:Users"])
        {
            case "DB":
                return (database.Value, database.Value);
            case "AD":
                return CreateAdUserStorages(configuration, domainConfiguration.Value, loggerFactory);
            default:
                var debugUsersRepository = new DebugUsersRepository();
                return (debugUsersRepository,
                        new DebugRolesRepository(debugUsersRepository, new DebugServersRepository()));
        }
    }

    private static (IVideoServersConfigurationRepository VideoServersRepository,
                    IAnalyticsServersConfigurationRepository AnalyticsServersRepository) CreateServersRepositories(IConfiguration configuration,
                                                                                                                   Lazy<StorageService> database)
    {
        // Created only on the default branch, and the same instance then serves both the video and
        // the analytics interfaces.
        var localRepository = new Lazy<DebugServersRepository>();

        switch (configuration["StorageScheme:Servers"])
        {
            case "DB":
                return (database.Value, database.Value);
            default:
                return (localRepository.Value, localRepository.Value);
        }
    }

    private record Storages(IUsersRepository UsersRepository,
                            IRolesRepository RolesRepository,
                            IVideoServersConfigurationRepository VideoServersRepository,
                            IAnalyticsServersConfigurationRepository AnalyticsServersRepository,
                            IChannelsReservingConfigStorage ChannelsReservingConfigStorage,
                            IChannelsReservingStateStorage ChannelsReservingStateStorage,
                            IChannelsReservingHistoryStorage ChannelsReservingHistoryStorage,
                            IUserActionsRepository UserActionsRepository,
                            IEventsHandlingConfigStorage EventsHandlingConfigStorage,
                            IEventsHandlingHistoryStorage EventsHandlingHistoryStorage,
                            IFilesStorage FilesStorage);
    private static Storages CreateStorages(IConfiguration configuration, Lazy<DomainConfiguration> domainConfiguration, ILoggerFactory loggerFactory)
    {
        // CreateDataBaseStorage runs here before any scheme is checked. The channel reserving,
        // user actions and events storages also take database.Value. As a result, the database
        // service is built and initialised on every call, whatever StorageScheme says.
        var database = new Lazy<StorageService>(CreateDataBaseStorage(configuration, loggerFactory));
        (IUsersRepository UsersRepository,
         IRolesRepository RolesRepository) = CreateUsersRepositories(configuration, loggerFactory, database, domainConfiguration);
        (IVideoServersConfigurationRepository VideoServersRepository,
         IAnalyticsServersConfigurationRepository AnalyticsServersRepository) = CreateServersRepositories(configuration, database);
        // Profile files come from a local folder and do not depend on the database.
        IFilesStorage filesStorage = CreateFileStorage(configuration);

        return new Storages(UsersRepository,
                            RolesRepository,
                            VideoServersRepository,
                            AnalyticsServersRepository,
                            database.Value,
                            database.Value,
                            database.Value,
                            database.Value,
                            database.Value,
                            database.Value,
                            filesStorage);
    }

    /// <summary>
    /// Both failure paths log the exception before throwing it, so a bad section is recorded even
    /// if the caller swallows the error. The SectionIsWrong message carries the validator's text on
    /// a new line.
    /// </summary>
    private static StorageService CreateDataBaseStorage(IConfiguration configuration, ILoggerFactory loggerFactory)
    {
        ILogger<DataBaseConfiguration> logger = loggerFactory.CreateLogger<DataBaseConfiguration>();
        DataBaseConfiguration? dataBaseConfiguration = configuration.GetSection("DataBaseConnection").Get<DataBaseConfiguration>();

        if (dataBaseConfiguration == null)
        {
            var exception = new Exception(string.Format(ErrorsMessages.SectionIsNull, "DataBaseConnection"));
            logger.LogError(exception, exception.Message);
            throw exception;
        }

        var message = new StringBuilder();
        if (!dataBaseConfiguration.Validate(message))
        {
            var exception = new Exception(string.Format(ErrorsMessages.SectionIsWrong, "DataBaseConnection") + Environment.NewLine + message);
            logger.LogError(exception, exception.Message);
            throw exception;
        }

        var service = new StorageService(dataBaseConfiguration,
                                         GuardantService.Instance,
                                         dataBaseConfiguration.Logging ? loggerFactory : NullLoggerFactory.Instance);

        // Blocks until initialisation finishes; a failure surfaces wrapped in an
        // AggregateException.
        Task.WaitAll(service.InitAsync());
        return service;
    }

    private static IFilesStorage CreateFileStorage(IConfiguration configuration)
    {
        string? profilesFolder = configuration["ProfilesStorage:Folder"];
        // A missing or empty Folder key falls back to the process working directory at the time of
        // the call.
        return new LocalFolderFilesStorage(!string.IsNullOrEmpty(profilesFolder) ? profilesFolder : Directory.GetCurrentDirectory());
    }

    private static (IUsersRepository, IRolesRepository) CreateAdUserStorages(IConfiguration configuration,
                                                                             DomainConfiguration domainConfiguration,
                                                                             ILoggerFactory loggerFactory)
    {
        TimeSpan updateTimeout;
        // The interval is given in minutes. "15" gives 15 minutes, while a missing or non-numeric
        // value gives 60, and a negative number is passed on unchanged.
        if (int.TryParse(configuration["StorageScheme:UsersCacheUpdateInterval"], out int updateTimeoutMinutes))
            updateTimeout = TimeSpan.FromMinutes(updateTimeoutMinutes);
        else
            updateTimeout = TimeSpan.FromMinutes(60);

        IReportersFactory reportersFactory = ServiceReportersFactory<AdUsersRepository>.Create(loggerFactory);

        using IUserGroupOperationReporter loadOperationReporter = reportersFactory.CreateUserGroupOperationReporter(domainConfiguration.RootGroup, null, LogLevel.Error, "CreateStorages");
        ILdapLogger ldapLogger = reportersFactory.CreateLdapLogger();
        Task<AdUsersRepository> adUsersRepository = AdUsersRepository.CreateAsync(domainConfiguration, updateTimeout, loadOperationReporter, ldapLogger);
        // Blocks on the asynchronous load, so load failures arrive as an AggregateException. The
        // one repository object then serves as both the users and the roles repository.
        AdUsersRepository res = adUsersRepository.Result; 
        return (res, res);
    }

    /// <summary>
    /// Each metric service is resolved from the host's root container. A null result means it is
    /// not registered, and startup stops with an exception naming the missing service.
    /// </summary>
    private static void InitMetrics(IServiceProvider serviceProvider)
    {
        if (serviceProvider.GetService<MetricOnlineUserService>() == null)
            throw new Exception(string.Format(ErrorsMessages.ServiceNotFound, nameof(MetricOnlineUserService)));

        if (serviceProvider.GetService<MetricOnlineVideoServersService>() == null)
            throw new Exception(string.Format(ErrorsMessages.ServiceNotFound, nameof(MetricOnlineVideoServersService)));

        if (serviceProvider.GetService<MetricOnlineAnalyticsServersService>() == null)
            throw new Exception(string.Format(ErrorsMessages.ServiceNotFound, nameof(MetricOnlineAnalyticsServersService)));
    }

    private static IPEndPoint ReadDominationListenerEndpoint(IConfigurationSection section)
    {
        IPAddress address = section["Address"] is { } text ? IPAddress.Parse(text) : IPAddress.Any;
        int port = section.GetValue("Port", 8000);
        return new IPEndPoint(address, port);
    }

    /// <summary>
    /// Follows the same pattern as the database section: a missing or invalid LdapConnection
    /// section is logged and thrown, with the validator's messages appended.
    /// </summary>
    private static DomainConfiguration GetDomainConfiguration(IConfiguration configuration, ILoggerFactory loggerFactory)
    {
        ILogger<AdUsersRepository> logger = loggerFactory.CreateLogger<AdUsersRepository>();

        DomainConfiguration? domainConfiguration = configuration.GetSection("LdapConnection").Get<DomainConfiguration>();

        if (domainConfiguration == null)
        {
            var exception = new Exception(string.Format(ErrorsMessages.SectionIsNull, "LdapConnection"));
            logger.LogError(exception, exception.Message);
            throw exception;
        }

        var message = new StringBuilder();
        if (!domainConfiguration.Validate(message))
        {
            var exception = new Exception(string.Format(ErrorsMessages.SectionIsWrong, "LdapConnection") + Environment.NewLine + message);
            logger.LogError(exception, exception.Message);
            throw exception;
        }

        return domainConfiguration;
    }

    private static string? GetElasticUriString(WebHostBuilderContext hostingContext)
    {
        // The environment variable takes precedence over ElasticConfiguration:Uri; null from both
        // means no Elasticsearch sink.
        string? value = Environment.GetEnvironmentVariable("ELASTICSEARCH_URL");

        return value ?? hostingContext.Configuration["ElasticConfiguration:Uri"];
    }

    private static void ReadAdminProperties(IConfiguration configuration, out UserId adminId, out UserName? adminName, out string? adminPassword)
    {
        IConfigurationSection? adminConfiguration = configuration.GetSection("Admin");

        // A missing or malformed Id produces a new random GUID on each call, so the admin id
        // differs between runs unless it is configured.
        adminId = Guid.TryParse(adminConfiguration?.GetValue<string>("Id"), out Guid adminGuid)
                      ? new UserId(adminGuid)
                      : new UserId(Guid.NewGuid());

        string? adminNameField = adminConfiguration?.GetValue<string?>("Name");
        // An empty or missing Name falls back to UserName.CreateFromEnvironment.
        adminName = !string.IsNullOrEmpty(adminNameField) ? UserName.Parse(adminNameField) : UserName.CreateFromEnvironment();

        // A missing Password becomes an empty string, so callers receive empty rather than null.
        adminPassword = adminConfiguration?.GetValue<string?>("Password") ?? string.Empty;
    }
}
