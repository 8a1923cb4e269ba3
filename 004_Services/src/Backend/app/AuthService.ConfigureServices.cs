using Asp.Versioning;
using AdStorage;
using Guardant;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Infrastructure;
using Microsoft.FeatureManagement;
using Microsoft.OpenApi;
using Serilog;
using Serilog.Extensions.Logging;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Api.Infrastructure.Serializers;
using TelreRex.Enterprise.App.Infrastructure;
using TelreRex.Enterprise.App.Metrics;
using TelreRex.Enterprise.App.Services;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Servers.Permissions;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Domain.System;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Localization;
using TelreRex.Enterprise.Localization.Reporters;
using TelreRex.Enterprise.Services.Cache;
using TelreRex.Enterprise.Services.ChannelsReserving;
using TelreRex.Enterprise.Services.EventsHandling;
using TelreRex.Enterprise.Services.Servers;
using TelreRex.Enterprise.Services.Storages;
using TelreRex.Enterprise.Services.System;
using TelreRex.Enterprise.Services.Users;
using TelreRex.Enterprise.Services.UsersActions;

namespace TelreRex.Enterprise.App;

public partial class AuthService
{
    private static void ConfigureServices(WebHostBuilderContext context, IServiceCollection services)
    {
        IConfiguration configuration = context.Configuration;
        _useSwagger = configuration.GetValue<bool>("UseSwagger");
        bool IsEnabled(string feature) => configuration.GetValue<bool>($"FeatureManagement:{feature}");
        IReportersFactory Reporters<T>(IServiceProvider provider) => ServiceReportersFactory<T>.Create(provider.GetRequiredService<ILoggerFactory>());

        // Журнал до построения контейнера: для ключа токенов и схем входа, которые создаются здесь
        ILoggerFactory loggerFactory = new SerilogLoggerFactory(new LoggerConfiguration().ReadFrom.Configuration(configuration).CreateLogger(), dispose: true);
        // Без домена (хранилище не AD и нет раздела LdapConnection) Negotiate работает без LDAP
        var domainConfiguration = new Lazy<DomainConfiguration>(() =>
            configuration["StorageScheme:Users"] != "AD" && !configuration.GetSection("LdapConnection").Exists()
                ? new DomainConfiguration()
                : GetDomainConfiguration(configuration, loggerFactory));
        JwtFactory jwtFactory = JwtFactory.Create(GuardantService.Instance.GetRandomBytes, ServiceReportersFactory<JwtFactory>.Create(loggerFactory));
        ReadAdminProperties(configuration, out UserId adminId, out UserName? adminName, out string? adminPassword);

        // Веб: контроллеры, хаб, вход, политики, функции
        services.AddControllers(options => options.ModelBindingMessageProvider.SetMissingBindRequiredValueAccessor(_ => ErrorsMessages.MissingBindRequiredValueAccessor))
                .AddJsonOptions(options => options.JsonSerializerOptions.Converters.Add(new IdJsonConverterFactory()))
                .ConfigureApiBehaviorOptions(options => options.InvalidModelStateResponseFactory = BadRequestCustomFormatter.Format);
        services.AddSignalR().AddJsonProtocol(options => options.PayloadSerializerOptions.Converters.Add(new IdJsonConverterFactory()));
        services.AddResponseCompression();
        services.AddSpaStaticFiles(options => options.RootPath = "AdminApp");
        services.AddHttpContextAccessor();
        services.AddTransient(typeof(ITypedWebApiReportersFactory<>), typeof(WebApiReportersFactory<>));
        services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
                .AddAvailableAuthenticationSchemes(domainConfiguration, jwtFactory.CreateTokenValidationParameters(), loggerFactory);
        services.AddAuthorization(options =>
        {
            options.AddPolicy(RolesExtensions.PolicyNames.AdminRoleRequirements, policy => policy.AddRequirements(new AdminRoleRequirements()));
            options.AddPolicy(RolesExtensions.PolicyNames.DenyAnonymousAuthorizationRequirement,
                policy => policy.AddRequirements(new DenyAnonymousAuthorizationRequirement()));
        });
        services.AddSingleton<IAuthorizationHandler, AdminRoleRequirementsHandler>();
        services.AddFeatureManagement().UseDisabledFeaturesHandler(new RedirectDisabledFeatureHandler());
        if (_useSwagger)
        {
            services.AddApiVersioning(options =>
                    {
                        options.AssumeDefaultVersionWhenUnspecified = true;
                        options.DefaultApiVersion = new ApiVersion(1, 0);
                    })
                    .AddMvc()
                    .AddApiExplorer(options => options.GroupNameFormat = "'v'VVV");
            services.AddSwaggerGen(options =>
            {
                options.SwaggerDoc("v1", new OpenApiInfo { Title = "Domination Management Server", Version = "v1" });
                options.EnableAnnotations();
            });
        }

        // Хранилища; глубина архивов задаётся здесь, иначе действия пользователей не пишутся, а история событий стирается
        services.AddSingleton(provider =>
        {
            Storages storages = CreateStorages(configuration, domainConfiguration, provider.GetRequiredService<ILoggerFactory>());
            storages.UserActionsRepository.UpdateSettings(configuration.GetValue("ArchiveDepth:UserActions", TimeSpan.FromDays(30)));
            storages.EventsHandlingHistoryStorage.UpdateSettings(configuration.GetValue("ArchiveDepth:EventsHandlingHistory", TimeSpan.FromDays(30)));
            return storages;
        });
        services.AddSingleton(provider => provider.GetRequiredService<Storages>().UsersRepository);
        services.AddSingleton(provider => provider.GetRequiredService<Storages>().RolesRepository);
        services.AddSingleton(provider => provider.GetRequiredService<Storages>().VideoServersRepository);
        services.AddSingleton(provider => provider.GetRequiredService<Storages>().AnalyticsServersRepository);
        services.AddSingleton(provider => provider.GetRequiredService<Storages>().ChannelsReservingConfigStorage);
        services.AddSingleton(provider => provider.GetRequiredService<Storages>().ChannelsReservingStateStorage);
        services.AddSingleton(provider => provider.GetRequiredService<Storages>().ChannelsReservingHistoryStorage);
        services.AddSingleton(provider => provider.GetRequiredService<Storages>().UserActionsRepository);
        services.AddSingleton<IUserActionsWriter>(provider => provider.GetRequiredService<Storages>().UserActionsRepository);
        services.AddSingleton(provider => provider.GetRequiredService<Storages>().EventsHandlingConfigStorage);
        services.AddSingleton(provider => provider.GetRequiredService<Storages>().EventsHandlingHistoryStorage);
        services.AddSingleton(provider => provider.GetRequiredService<Storages>().FilesStorage);

        // Службы
        services.AddSingleton<IReportersFactoryFactory, ReportersFactoryFactory>();
        services.AddSingleton<IHandlingEventsReportersFactory, HandlingEventsReportersFactory>();
        services.AddSingleton<IJwtFactory>(jwtFactory);
        services.AddSingleton<IAuthenticationService>(provider =>
            new AuthenticationService(provider.GetRequiredService<IUsersRepository>(), adminId, adminName, adminPassword));
        services.AddSingleton<ILicenseInformer, LicenseInfoBuilder>();
        services.AddSingleton<IAppInformation>(AppInformation.Create(typeof(AuthService).Assembly));
        services.AddSingleton<IUsersProfilesRepository, UsersProfilesRepository>();
        services.AddSingleton<IHubConnectionsManager, HubConnectionsManager>();
        services.AddSingleton(provider => new ServersPermissionsService(provider.GetRequiredService<IRolesRepository>(),
            provider.GetRequiredService<ConnectedVideoServersWatcher>().TryGetLicenseApprovedChannelsCount, Reporters<ServersPermissionsService>(provider)));
        services.AddSingleton<IVideoServersPermissionsService>(provider => provider.GetRequiredService<ServersPermissionsService>());
        services.AddSingleton<IAnalyticsServersPermissionsService>(provider => provider.GetRequiredService<ServersPermissionsService>());

        // Серверы аналитики
        services.AddSingleton(provider => ActivatorUtilities.CreateInstance<ConnectedAnalyticsServersWatcher>(provider,
            (Func<DateTime>)(() => DateTime.Now), jwtFactory, Reporters<ConnectedAnalyticsServersWatcher>(provider)));
        services.AddSingleton<IConnectedAnalyticsServersWatcher>(provider => provider.GetRequiredService<ConnectedAnalyticsServersWatcher>());
        services.AddSingleton(provider => provider.GetRequiredService<ConnectedAnalyticsServersWatcher>().UsersMap);
        services.AddSingleton(provider => provider.GetRequiredService<ConnectedAnalyticsServersWatcher>().TitlesCache);
        services.AddSingleton(provider => provider.GetRequiredService<ConnectedAnalyticsServersWatcher>().TimesService);
        services.AddSingleton<ILocalTimeService>(provider => provider.GetRequiredService<ConnectedAnalyticsServersWatcher>().TimesService);

        // Видеосерверы: подключаются к слушателю
        services.AddSingleton(provider => ActivatorUtilities.CreateInstance<ConnectedVideoServersWatcher>(provider,
            ReadDominationListenerEndpoint(configuration.GetSection("DominationListener")), (Func<DateTime>)(() => DateTime.Now),
            Reporters<ConnectedVideoServersWatcher>(provider)));
        services.AddSingleton<IConnectedVideoServersWatcher>(provider => provider.GetRequiredService<ConnectedVideoServersWatcher>());
        services.AddSingleton<IUserPermissionsSender<VideoServerId, IServerPermissions>>(provider => provider.GetRequiredService<ConnectedVideoServersWatcher>());
        services.AddSingleton(provider => provider.GetRequiredService<ConnectedVideoServersWatcher>().UsersMap);
        services.AddSingleton(provider => provider.GetRequiredService<ConnectedVideoServersWatcher>().TitlesCache);
        services.AddSingleton(provider => provider.GetRequiredService<ConnectedVideoServersWatcher>().TimesService);
        services.AddSingleton<IServerAddressesCache<VideoServerId>, VideoServerAddressesCache>();
        services.AddSingleton<IVideoServersComponentsDescriptionsCache>(provider =>
            new VideoServersComponentsDescriptionsCache(provider.GetRequiredService<ConnectedVideoServersWatcher>()));
        services.AddSingleton<IUserIdsMatches>(provider => new UserIdsMatches(provider.GetRequiredService<ConnectedVideoServersWatcher>()));
        services.AddSingleton(provider => ActivatorUtilities.CreateInstance<ConnectedUsersWatcher>(provider,
            IsEnabled(FeatureFlags.ShowServersLocalUsers), Reporters<ConnectedUsersWatcher>(provider)));
        services.AddSingleton<IConnectedUsersWatcher>(provider => provider.GetRequiredService<ConnectedUsersWatcher>());

        // Метрики (InitMetrics)
        services.AddSingleton<MetricOnlineUserService>();
        services.AddSingleton<MetricOnlineVideoServersService>();
        services.AddSingleton<MetricOnlineAnalyticsServersService>();

        // Фоновые службы, в порядке запуска: подписчики наблюдателя видеосерверов - до него
        services.AddHostedService(provider => provider.GetRequiredService<ConnectedAnalyticsServersWatcher>());
        services.AddHostedService(provider => provider.GetRequiredService<ConnectedUsersWatcher>());
        services.AddHostedService(provider => ActivatorUtilities.CreateInstance<RolesPermissionsWatcherForVideoServers>(provider,
            Reporters<RolesPermissionsWatcherForVideoServers>(provider)));
        services.AddHostedService(provider => ActivatorUtilities.CreateInstance<UserActionsWatcher>(provider, Reporters<UserActionsWatcher>(provider)));
        if (IsEnabled(FeatureFlags.ChannelsReserving))
            services.AddHostedService(provider =>
            {
                var watcher = provider.GetRequiredService<ConnectedVideoServersWatcher>();
                return ChannelsReservingServiceStarter.CreateAsync(watcher, watcher.TimesService, new ChannelSettingsReaderWriter(watcher.TryGetServer),
                    provider.GetRequiredService<IChannelsReservingConfigStorage>(), provider.GetRequiredService<IChannelsReservingStateStorage>(),
                    provider.GetRequiredService<IChannelsReservingHistoryStorage>(), provider.GetRequiredService<IVideoServersConfigurationRepository>(),
                    provider.GetRequiredService<IReportersFactoryFactory>(), CancellationToken.None).GetAwaiter().GetResult();
            });
        services.AddHostedService(provider =>
        {
            // кэши подписываются на события наблюдателя в конструкторе: созданы до его запуска
            provider.GetRequiredService<IServerAddressesCache<VideoServerId>>();
            provider.GetRequiredService<IVideoServersComponentsDescriptionsCache>();
            return provider.GetRequiredService<ConnectedVideoServersWatcher>();
        });
        if (IsEnabled(FeatureFlags.EventsHandling))
        {
            services.AddSingleton(provider => ActivatorUtilities.CreateInstance<EventsHandlingService>(provider,
                configuration.GetValue("EventsHandling:MaxActiveEventsCount", 1000u)));
            services.AddSingleton<IEventsHandlingService>(provider => provider.GetRequiredService<EventsHandlingService>());
            services.AddHostedService(provider => provider.GetRequiredService<EventsHandlingService>());
        }
        else
            services.AddSingleton<IEventsHandlingService, EventsHandlingServiceStub>();
        services.AddHostedService(provider => ActivatorUtilities.CreateInstance<StorageOutdatedRecordsCleaner>(provider,
            Reporters<StorageOutdatedRecordsCleaner>(provider)));
    }
}
