/*
 * Confirms a video server connection on behalf of the calling user. It resolves the user from the
 * request's claims or the user repository, composes that user's permissions on the requested
 * server, and sends an approval carrying the request token through the connected-servers watcher.
 * When no permissions are found, a refusal is sent to the server and an error result is returned.
 * Two error lists are kept, one for user and permission lookups and one for the approval send, and
 * each early return builds its response from the list that the failing step wrote into.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;

using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Servers.Permissions;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.System;
using TelreRex.Enterprise.Domain.UsersConfig;

using System;
using System.Threading;
using System.Threading.Tasks;

using static TelreRex.Enterprise.SDK.API.AcquireApproveApi;

namespace TelreRex.Enterprise.Api.General;


/// <summary>
/// Соединение видеосервера с сервером АРМ
/// </summary>
[Authorize(AuthenticationSchemes = "Bearer,Negotiate")]
[ApiController]
[Route("api/[controller]")]
public sealed class AcquireApproveController : ControllerBase
   {
    #region Поля
    /// <summary>
    /// Время ожидания отправки
    /// </summary>
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Репозиторий с подключениями к видеосерверам
    /// </summary>
    private readonly IConnectedVideoServersWatcher       _connectedServers;
    /// <summary>
    /// Репозиторий пользователей
    /// </summary>
    private readonly IAuthenticationService              _authenticationService;
    /// <summary>
    /// Сервис прав пользователей на видеосерверы
    /// </summary>
    private readonly IVideoServersPermissionsService     _permissionsRepository;
    /// <summary>
    /// Фабрика объектов формирования результатов 
    /// в протокол событий
    /// </summary>
    private readonly IWebApiReportersFactory             _reportersFactory;

    #endregion // Поля

    #region Конструктор

    /// <summary>
    /// Создание контроллера
    /// </summary>
    public AcquireApproveController(IConnectedVideoServersWatcher connectedServers,
                                    IAuthenticationService authenticationService,
                                    IVideoServersPermissionsService permissionsRepository,
                                    ITypedWebApiReportersFactory<AcquireApproveController> reportersFactory)
       {
        // Dependencies arrive through constructor injection; the typed reporter factory is stored
        // under its untyped interface.
        _connectedServers       = connectedServers;
        _authenticationService  = authenticationService;
        _permissionsRepository  = permissionsRepository;
        _reportersFactory       = reportersFactory;
        }

    #endregion // Конструктор

    #region Методы

    /// <summary>
    /// Подтверждение подключения
    /// </summary>
    /// <param name="connectionRequest"></param>
    [HttpPost]
    public async Task<ActionResult<ApproveConnectionResult>> AcquireApprove([FromBody, BindRequired] Request connectionRequest)
       {
        // Receives errors from the user lookup reporter, so the 401 response below is built from
        // this list.
        ErrorsList              errors      = new(16);
        using IUserOperationReporter  reporter    = _reportersFactory.CreateUserOperationReporter(User.Identity?.Name, errors);

        // Проверяем существование пользователя
        Domain.UsersConfig.UserIdentity? user = await ClaimsIdentityHelper.TryGetUserFromClaimsOrRepository(User, _authenticationService, 
                                                                                                            reporter, HttpContext.RequestAborted); 
        // The lookup reports into errors through the reporter, which is why the 401 response is
        // built from that list rather than from a fixed message.
        if (user == null)
           {
            // Пользователь не найден в системе
            return errors.BuildResult(401);
            }

        VideoServerId serverId = connectionRequest.ServerId;
        string        token    = connectionRequest.Token;

        // Kept apart from errors so that send and refuse failures surface only in the responses
        // built at the approval steps.
        ErrorsList  approveErrors         = new(16);
        ISendApproveReporter? approveReporter = _reportersFactory.CreateSendApproveReporter(user.Id, serverId, approveErrors);

        try
           {
            // A fresh list replaces the one the user reporter was given, so a permission failure
            // response carries only permission errors; the reporter created above still holds its
            // reference to the earlier list.
            errors = new ErrorsList(16);

            using IServerPermissionsCompositionReporter<VideoServerId> permissionsReporter = _reportersFactory.CreateServerPermissionsCompositionReporter(user.Id, serverId, errors);

            // Получаем список прав пользователя
            Domain.Shared.Security.ServerPermissions?  permissions = await _permissionsRepository.TryGetServerPermissionsCompositionAsync(user.Id, serverId, permissionsReporter, HttpContext.RequestAborted);
                  
            // Missing permissions mean the server is first told to refuse this token, then the
            // permission errors are returned; a failed refusal is only reported through
            // approveReporter and does not change this response.
            if (permissions == null)
               {
                // Отправляем пользователю отказ и возвращаем код ошибки
                await SendRefuse(serverId, token, user.UserName, user.Id, approveReporter);

                return errors.BuildResult(0);
                }
                  
            bool result;

            // The send gets its own token source limited to DefaultTimeout (10 seconds) that is
            // not linked to HttpContext.RequestAborted, so a client disconnect does not cut the
            // send short.
            try
               {
                using CancellationTokenSource cts = new(DefaultTimeout);

                result = await _connectedServers.TrySendApproveUnsafeAsync(serverId, token, user, permissions, cts.Token);
                }
            catch (Exception ex)
               {
                // Any exception from the send, whatever its type, becomes an error response built
                // from approveErrors instead of propagating out of the action.
                approveReporter.SendApproveError(ex);
                return approveErrors.BuildResult(0);
                }

            // A false return without an exception is reported as a send error with a null
            // exception attached.
            if (result == false)
               {
                // Проблемы при отправке подтверждения
                approveReporter.SendApproveError(null);

                return approveErrors.BuildResult(0);
                }

            // Reached only when the send returned true.
            approveReporter.TraceSendApproveSuccess();

            // Формируем и возвращаем ответ
            ApproveConnectionResult answer = new(serverId, Domain.Shared.Security.ServerPermissions.CreateFrom(permissions));

            // The answer echoes the requested server id together with the permissions passed
            // through ServerPermissions.CreateFrom.
            return Ok(answer); 
            }
        finally
           {
            // The approval reporter is not declared with using, so this finally disposes it on
            // every return inside the try, including the early error returns.
            approveReporter.Dispose();               
            }
        }

    /// <summary>
    /// Посылка отказа на подключение от серверу
    /// </summary>
    private async Task SendRefuse(VideoServerId serverId, string token, Domain.Shared.UserName userName, UserId userId, ISendApproveReporter reporter)
       {
        // The refusal is best effort: the result of TrySendRefuseAsync is ignored and any
        // exception is handed to the reporter, so the caller returns its error response either
        // way.
        try
           {
            using CancellationTokenSource cts = new(DefaultTimeout);

            await _connectedServers.TrySendRefuseAsync(serverId, token, userId, userName, cts.Token);
            }
        catch (Exception ex)
           {
            reporter.SendRefuseError(ex);
            }
        }

    #endregion // Методы
    }
