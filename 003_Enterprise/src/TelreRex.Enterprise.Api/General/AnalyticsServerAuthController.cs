/*
 * Issues a login token for a video analytics server to the calling user. The user is resolved from
 * claims or the repository, and the analytics server permissions for that user and server are
 * composed. Then the server's key from the connected-servers watcher and its time from the times
 * service are fed to the JWT factory together with the user and permissions. Each failing step
 * returns its own error response, and the errors variable is replaced with a fresh list before
 * each stage so that a response carries only that stage's errors.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;

using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Servers.Permissions;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.System;
using TelreRex.Enterprise.Domain.UsersConfig;

using static TelreRex.Enterprise.SDK.API.AnalyticsServerAuthenticationApi;

namespace TelreRex.Enterprise.Api.General;


/// <summary>
/// Контроллер аутентификации серверов видеоаналитики
/// </summary>
[Authorize(AuthenticationSchemes = "Bearer,Negotiate")]
[ApiController]
[Route("api/[controller]")]
public sealed class AnalyticsServerAuthController : ControllerBase
   {
    #region Поля

    /// <summary>
    /// Репозиторий с подключениями к серверам видеоаналитики
    /// </summary>
    private readonly IConnectedAnalyticsServersWatcher _connectedAnalyticsServers;
    /// <summary>
    /// Репозиторий пользователей
    /// </summary>
    private readonly IAuthenticationService            _authenticationService;
    /// <summary>
    /// Репозиторий разрешений серверов видеоаналитики
    /// </summary>
    private readonly IAnalyticsServersPermissionsService _analyticsServersPermissionsRepository;
    /// <summary>
    /// Сервис контроля времени для серверов видеоаналитики
    /// </summary>
    private readonly ITimesService<AnalyticsServerId>  _analyticsServersTimesService;
    /// <summary>
    /// Объект создания ключей
    /// </summary>
    private readonly IJwtFactory                       _tokensCreator;
    /// <summary>
    /// Фабрика объектов формирования результатов 
    /// в протокол событий
    /// </summary>
    private readonly IWebApiReportersFactory           _reportersFactory;

    #endregion // Поля

    #region Конструктор

    /// <summary>
    /// Создание контроллера
    /// </summary>
    public AnalyticsServerAuthController(IConnectedAnalyticsServersWatcher connectedAnalyticsServers,
                                         IAuthenticationService authenticationService,
                                         IAnalyticsServersPermissionsService analyticsServersPermissionsRepository,
                                         ITimesService<AnalyticsServerId>  analyticsServersTimesService,
                                         IJwtFactory tokensCreator,
                                         ITypedWebApiReportersFactory<AnalyticsServerAuthController> reportersFactory)
       {
        _connectedAnalyticsServers        = connectedAnalyticsServers;
        _authenticationService            = authenticationService;
        _analyticsServersPermissionsRepository = analyticsServersPermissionsRepository;
        _analyticsServersTimesService     = analyticsServersTimesService;
        _tokensCreator                    = tokensCreator;
        _reportersFactory                 = reportersFactory;
        }

    #endregion // Конструктор

    #region Методы

    /// <summary>
    /// Подтверждение сервера видеоаналитики
    /// </summary>
    /// <param name="serverId"></param>
    [HttpPost]
    public async Task<ActionResult<LoginResult>> AcquireApproveForAnalytics([FromBody, BindRequired] AnalyticsServerId serverId)
       {
        // Receives errors from the user lookup reporter; it is built into the 401 response when no
        // user is found.
        ErrorsList             errors    = new(16);
        using IUserOperationReporter reporter  = _reportersFactory.CreateUserOperationReporter(User.Identity?.Name, errors);

        // Проверяем существование пользователя
        Domain.UsersConfig.UserIdentity? user = await ClaimsIdentityHelper.TryGetUserFromClaimsOrRepository(User, _authenticationService, 
                                                                                                            reporter, HttpContext.RequestAborted); 
        if (user == null)
           {
            // Пользователь не найден в системе
            return errors.BuildResult(401);
            }

        // A fresh list for the permission stage; the user reporter keeps its reference to the
        // previous one.
        errors = new ErrorsList(16);

        using IServerPermissionsOperationReporter<AnalyticsServerId> permissionsReporter = _reportersFactory.CreateServerPermissionsOperationReporter(user.Id, serverId, errors);

        // Получаем разрешения сервера видеоаналитики
        AnalyticsServerPermissions? serverPermissons = await _analyticsServersPermissionsRepository.TryGetServerPermissionsCompositionAsync(user.Id, serverId, permissionsReporter, 
                                                                                                                                           HttpContext.RequestAborted);
              
        // Null permissions end the request with the permission reporter's errors, before any key
        // or time lookup happens.
        if (serverPermissons == null)
           {
            // Серверу отказано в соединении
            return errors.BuildResult(0);
            }

        // Both the connection key and the server time are required; the || short-circuits, so the
        // time is not looked up when no key exists, and a miss on either returns ServerNotFound.
        if (_connectedAnalyticsServers.TryGetKey(serverId, out byte[] key) == false ||
            _analyticsServersTimesService.TryGetServerTime(serverId, out DateTime time) == false)
           {
            // This result comes from ErrorsFactory with the factory's localization rather than
            // from an errors list, since neither lookup takes a reporter.
            return ErrorsFactory.ServerNotFound(_reportersFactory.Localization);
            }

        // A third list, used only by the token reporter.
        errors = new ErrorsList(16);

        using ICreateTokenReporter createTokenReporter = _reportersFactory.CreateTokenReporter(errors);

        // serverPermissons is a nullable value that was checked for null above, so Value cannot
        // throw here.
        AuthenticatedUser<AnalyticsServerPermissions> analyticsUser = new(user, serverPermissons.Value);

        // The token is built from the user with these permissions, the server's key and the
        // server's time; on false, the response is built from the list the token reporter
        // received.
        if (_tokensCreator.TryCreateToken(analyticsUser, key, time, createTokenReporter, out string? token) == false)
           {
            return errors.BuildResult(0);
            }

        // The result carries the same server id and permissions that went into the token, plus the
        // token itself.
        return Ok(new LoginResult(serverId, serverPermissons.Value, token));
        }

    #endregion // Методы
    }
