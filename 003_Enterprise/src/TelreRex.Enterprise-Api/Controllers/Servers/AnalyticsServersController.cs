using System.Diagnostics.CodeAnalysis;
using System.Text;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Servers.Permissions;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.System;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.SDK.API.AnalyticsServersApi;
using TelreRex.Enterprise.SDK.Core;

namespace TelreRex.Enterprise.Api.Servers;

/// <summary>
/// Контроллер, предоставляющий методы управления активными подключениями к аналитическим серверам.
/// </summary>
[Authorize(AuthenticationSchemes = "Bearer,Negotiate")]
[ApiController]
[Route("api/[controller]")]
public sealed class AnalyticsServersController : ControllerBase
{
    private readonly IConnectedAnalyticsServersWatcher _connectedServers;
    private readonly IAnalyticsServersConfigurationRepository _serversRepository;
    private readonly IRolesRepository _rolesRepository;
    private readonly IAuthenticationService _authenticationService;
    private readonly IAnalyticsServersPermissionsService _permissionsRepository;
    private readonly ITitlesCache<AnalyticsServerId> _titlesCache;
    private readonly IWebApiReportersFactory _reportersFactory;

    /// <summary>
    /// Конструктор по умолчанию.
    /// </summary>
    public AnalyticsServersController(IConnectedAnalyticsServersWatcher connectedServers, IAnalyticsServersConfigurationRepository serversRepository,
        IRolesRepository rolesRepository, IAuthenticationService authenticationService, IAnalyticsServersPermissionsService permissionsRepository,
        ITitlesCache<AnalyticsServerId> titlesCache, ITypedWebApiReportersFactory<AnalyticsServersController> reportersFactory)
    {
        _connectedServers = connectedServers;
        _serversRepository = serversRepository;
        _rolesRepository = rolesRepository;
        _authenticationService = authenticationService;
        _permissionsRepository = permissionsRepository;
        _titlesCache = titlesCache;
        _reportersFactory = reportersFactory;
    }

    /// <summary>
    /// Возвращает возможности используемого хранилища конфигурации аналитических серверов.
    /// </summary>
    /// <response code="200">Возможности успешно получены.</response>
    [Authorize(Policy = "AdminRoleRequirements")]
    [HttpGet("Capabilities")]
    public ActionResult<RepositoryCapabilities> GetCapabilities()
    {
        return Ok(_serversRepository.Capabilities);
    }

    /// <summary>
    /// Запрашивает список аналитических серверов.
    /// </summary>
    /// <response code="200">Список аналитических серверов успешно получен.</response>
    /// <response code="401">Получение информации о текущем пользователе из хранилища закончилось неудачей.</response>
    [Authorize(Policy = "AdminRoleRequirements")]
    [HttpGet]
    public async Task<ActionResult<IReadOnlyList<ServersListEntry>>> GetAllAsync()
    {
        ErrorsList errors = new(16);
        using IRepositoryReporter reporter = _reportersFactory.CreateRepositoryReporter(errors);

        IReadOnlyList<AnalyticsServerIdentity>? servers = await _serversRepository.GetAllAsync(reporter, HttpContext.RequestAborted);
        // Null means the repository failed and reported into errors. An empty list is not a
        // failure and returns an empty 200.
        if (servers is null)
            return errors.BuildResult();

        // The snapshot is taken once, so every entry is checked against the same set of connected
        // servers. The last error, however, is read from the watcher for each server as the loop
        // runs.
        IReadOnlyList<ServerDescription<AnalyticsServerId>> connectedServers = _connectedServers.GetSnapshot();
        List<ServersListEntry> serversList = new();

        foreach (AnalyticsServerIdentity server in servers)
        {
            bool connected = connectedServers.Any(desc => desc.Id == server.ServerId);
            // An entry carries an error only when the watcher holds one for that server. Otherwise
            // it is null.
            string? lastError = _connectedServers.TryGetLastError(server.ServerId, out string? error) ? error : null;
            ServersListEntry entry = new(server.ServerId, server.Address, server.LastKnownTitle, connected, lastError);

            serversList.Add(entry);
        }

        return Ok(serversList);
    }

    /// <summary>
    /// Добавляет новое подключение к серверу аналитики по указанным адресу и паролю и сохраняет конфигурацию в хранилище.
    /// </summary>
    /// <response code="200">Подключение успешно выполнено.</response>
    /// <response code="400">Подключение к указанному серверу аналитики не удалось, переданный пароль неверен.</response>
    /// <response code="409">Сервер по указанному адресу уже подключен к аналитическому приложению.</response>
    /// <response code="500">
    /// Произошла ошибка при работе с конфигурацией сервера или не удалось провести подключение по указанным параметрам в связи с ошибкой протокола или сети.
    /// </response>
    [Authorize(Policy = "AdminRoleRequirements")]
    [HttpPost]
    public async Task<ActionResult<ServersListEntry>> AddAsync([FromBody, BindRequired] AddAnalyticsServerRequest addRequest)
    {
        ErrorsList errors = new(16);
        using IConnectAnalyticsServerReporter reporter = _reportersFactory.CreateConnectAnalyticsServerReporter(addRequest.Address, errors);

        AnalyticsServerDescription? connectedServer = await _connectedServers.TryConnectAsync(
            addRequest.Address, addRequest.Password, reporter, errors.GetErrors, HttpContext.RequestAborted);

        if (connectedServer is null)
            return errors.BuildResult();

        // The id and name come from the server that answered, while the address and password are
        // kept exactly as the request gave them.
        AnalyticsServerConfiguration serverConfig = new(connectedServer.Id, addRequest.Address, addRequest.Password, connectedServer.Name);

        // This list is kept apart from the connection errors so that a failed save builds its
        // result only from the storage errors.
        ErrorsList configErrors = new(16);
        using IAddConfigurationReporter addConfigReporter =
            _reportersFactory.CreateAddConfigurationReporter(connectedServer.Id, configErrors);

        if (!await _serversRepository.TryAddServerConfigurationAsync(serverConfig, addConfigReporter, HttpContext.RequestAborted))
        {
            // The server is already connected but its configuration was not saved, so drop the
            // connection. Otherwise the watcher would keep a server that storage does not know
            // about, and it would not appear in GetAllAsync.
            _connectedServers.TryDisconnect(connectedServer.Id);
            return configErrors.BuildResult();
        }

        // The server was connected a moment ago, so the entry reports connected as true with no
        // last error.
        return Ok(new ServersListEntry(connectedServer.Id, connectedServer.Address, connectedServer.Name, true, null));
    }

    /// <summary>
    /// Изменяет адрес подключённого к аналитическому приложению аналитического сервера.
    /// </summary>
    /// <response code="204">Адрес сервера успешно изменён.</response>
    /// <response code="400">Смена адреса сервера неуспешна, пароль неверен.</response>
    /// <response code="404">Сервер аналитики с указанным идентификатором не найден.</response>
    /// <response code="500">
    /// Произошла ошибка при работе с конфигурацией сервера или не удалось провести подключение по новому адресу в связи с ошибкой протокола или сети.
    /// </response>
    [Authorize(Policy = "AdminRoleRequirements")]
    [HttpPatch("{serverId}/uri")]
    public async Task<ActionResult> UpdateUriAsync([FromRoute, BindRequired] AnalyticsServerId serverId, [FromBody] ChangeAddressRequest request)
    {
        ErrorsList errors = new(16);
        using IServerConfigurationReporter reporter = _reportersFactory.CreateServerConfigurationReporter(serverId, errors);

        if (!await _serversRepository.TryUpdateUriAsync(serverId, request.NewAddress, reporter, HttpContext.RequestAborted))
            return errors.BuildResult();

        return NoContent();
    }

    /// <summary>
    /// Изменяет пароль для подключения к указанному аналитическому серверу.
    /// </summary>
    /// <response code="204">Пароль успешно изменён.</response>
    /// <response code="400">Смена пароля неуспешна, пароль неверен.</response>
    /// <response code="404">Сервер с указанным идентификатором не найден.</response>
    /// <response code="500">
    /// Произошла ошибка при работе с конфигурацией сервера или не удалось провести подключение по новому адресу в связи с ошибкой протокола или сети.
    /// </response>
    [Authorize(Policy = "AdminRoleRequirements")]
    [HttpPatch("{serverId}/password")]
    public async Task<ActionResult> UpdatePasswordAsync([FromRoute] AnalyticsServerId serverId, [FromBody, BindRequired] ChangePasswordRequest request)
    {
        ErrorsList errors = new(16);
        using IServerConfigurationReporter reporter = _reportersFactory.CreateServerConfigurationReporter(serverId, errors);

        // A missing password is stored as an empty string, so the repository never receives null.
        if (!await _serversRepository.TryUpdatePasswordAsync(serverId, request.Password ?? string.Empty, reporter, HttpContext.RequestAborted))
            return errors.BuildResult();

        return NoContent();
    }

    /// <summary>
    /// Удаляет конфигурацию подключения к аналитическому серверу и, при необходимости, упоминание сервера у всех ролей, имеющих разрешения для него.
    /// </summary>
    /// <response code="204">Конфигурация и права успешно удалены.</response>
    /// <response code="404">Сервер аналитики с указанным идентификатором не найден.</response>
    /// <response code="500">Произошла ошибка при работе с хранилищем.</response>
    [Authorize(Policy = "AdminRoleRequirements")]
    [HttpDelete("{serverId}")]
    public async Task<ActionResult> RemoveConfiguredAsync([FromRoute] AnalyticsServerId serverId, [FromQuery] bool updateUsers)
    {
        ErrorsList errors = new(16);
        using IServerConfigurationReporter reporter = _reportersFactory.CreateServerConfigurationReporter(serverId, errors);

        // Role cleanup runs only after the configuration is removed. If the removal fails, the
        // roles are left untouched.
        if (!await _serversRepository.TryRemoveServerConfigurationAsync(serverId, reporter, HttpContext.RequestAborted))
            return errors.BuildResult();

        // The cleanup reuses the same reporter and error list. Its result is not checked, so a
        // successful removal always ends in 204.
        if (updateUsers)
        {
            // Если пользователи не обнаружены никакая ошибка не возвращается
            await _rolesRepository.RemoveServerForAllRolesAsync(serverId, reporter, HttpContext.RequestAborted);
        }

        return NoContent();
    }

    /// <summary>
    /// Возвращает список названий каналов аналитики, получаемых на указанном сервере.
    /// </summary>
    /// <response code="200">Список успешно получен.</response>
    /// <response code="401">Требуется аутентификация.</response>
    /// <response code="403">Текущая роль пользователя не имеет доступа к указанному серверу.</response>
    /// <response code="500">Произошла ошибка при доступе к хранилищу.</response>
    [Authorize(Policy = "DenyAnonymousAuthorizationRequirement")]
    [HttpGet("{serverId}/channels")]
    public async Task<ActionResult<IReadOnlyList<ChannelDescription>>> GetChannels(
        [FromRoute] AnalyticsServerId serverId)
    {
        ErrorsList errors = new(16);

        using IUserOperationReporter userOperationReporter =
            _reportersFactory.CreateUserOperationReporter(User.Identity?.Name, errors);

        UserIdentity? user =
            await ClaimsIdentityHelper.TryGetUserFromClaimsOrRepository(User, _authenticationService,
                userOperationReporter, HttpContext.RequestAborted);

        // A failed user lookup is mapped to 401 instead of the default status that BuildResult
        // would pick.
        if (user is null)
            return errors.BuildResult(StatusCodes.Status401Unauthorized);

        // The connection check runs before the permission check. A disconnected server therefore
        // gives the disconnected error even to a user without access to it.
        if (!_connectedServers.TryGetServerInfo(serverId, out AnalyticsServerInfo? serverInfo))
            return ErrorsFactory.ServerDisconnected(_reportersFactory.Localization);

        PermissionsChecksHelper helper = new(user.Id, _authenticationService, _permissionsRepository, _reportersFactory);

        PermissionsChecksHelper.CheckPermissionsResult pCheckResult =
            await helper.CheckUserHasConnectPermissionsFor(serverId, HttpContext.RequestAborted);

        if (!pCheckResult.Success)
            return pCheckResult.ErrorResult;

        // A channel with no cached title is still listed, with an empty name. The list follows the
        // order of ChannelsIndexes.
        IReadOnlyDictionary<uint, string> channelsTitles = _titlesCache.GetChannelsTitlesCache(serverId);

        List<ChannelDescription> result = serverInfo.ChannelsIndexes.Select(index =>
                new ChannelDescription(index, channelsTitles.TryGetValue(index, out string? value) ? value : string.Empty))
            .ToList();

        return Ok(result);
    }

    /// <summary>
    /// Запускает процесс обновления кэша названий каналов и лог-файлов, хранящихся на каждом из подключенных аналитических
    /// серверов.
    /// </summary>
    /// <response code="204">Обновление списков успешно завершено.</response>
    [Authorize(Policy = "AdminRoleRequirements")]
    [HttpPost("UpdateTitles")]
    public async Task<IActionResult> UpdateCacheAsync(CancellationToken cancellationToken)
    {
        try
        {
            // ASP.NET Core binds a CancellationToken action parameter to the request-aborted
            // token, so cancellation here means the client has gone away.
            await _connectedServers.UpdateTitles(cancellationToken);
            return NoContent();
        }
        catch (OperationCanceledException)
        {
            // Nothing is written to a client that aborted the request. Only cancellation is caught
            // here, and any other exception propagates.
            return new EmptyResult();
        }
    }

    /// <summary>
    /// This helper is built per request for one user id. It decides whether that user may access a
    /// given analytics server.
    /// </summary>
    internal class PermissionsChecksHelper
    {
        private readonly UserId _userId;
        private readonly IAuthenticationService _authenticationService;
        private readonly IAnalyticsServersPermissionsService _permissionsRepository;
        private readonly IWebApiReportersFactory _reportersFactory;
        
        public PermissionsChecksHelper(UserId userId, IAuthenticationService authenticationService,
            IAnalyticsServersPermissionsService permissionsRepository, IWebApiReportersFactory reportersFactory)
        {
            _userId = userId;
            _authenticationService = authenticationService;
            _permissionsRepository = permissionsRepository;
            _reportersFactory = reportersFactory;
        }

        /// <summary>
        /// Admins pass without any repository lookup. Any other user must exist and must have a
        /// permissions entry for the server. A missing user or a missing entry returns the errors
        /// collected by the reporters.
        /// </summary>
        public async Task<CheckPermissionsResult> CheckUserHasConnectPermissionsFor(AnalyticsServerId serverId, CancellationToken cancellationToken)
        {
            // Админ имеет доступ ко всему
            if (_authenticationService.IsAdmin(_userId))
                return new CheckPermissionsResult(true, null);

            // The user reporter and the server permissions reporter both write into this one list,
            // so whichever step fails builds its result from it.
            ErrorsList errors = new(16);

            using IUserOperationReporter userOperationReporter =
                _reportersFactory.CreateUserOperationReporter(_userId, errors);

            AuthenticatedUser<EnterpriseRoles>? callerUser =
                await _authenticationService.TryGetUserByIdAsync(_userId, userOperationReporter, cancellationToken);

            if (callerUser is null)
                return new CheckPermissionsResult(false, errors.BuildResult());

            using IServerPermissionsOperationReporter<AnalyticsServerId> serverOperationReporter =
                _reportersFactory.CreateServerPermissionsOperationReporter(serverId, errors);

            // Если роль не имеет нужных разрешений, вернуть ошибку доступа
            AnalyticsServerPermissions? permissions =
                await _permissionsRepository.TryGetServerPermissionsCompositionAsync(
                    callerUser.Identity.Id, serverId, serverOperationReporter, cancellationToken);

            if (permissions is null)
                return new CheckPermissionsResult(false, errors.BuildResult());

            // Any permission other than None is enough to pass, not only one particular flag.
            return permissions.Value != AnalyticsServerPermissions.None
                ? new CheckPermissionsResult(true, null)
                : new CheckPermissionsResult(false, ErrorsFactory.Forbidden(_reportersFactory.Localization));
        }
        
        /// <summary>
        /// Результат проверки наличия у пользователя разрешения просмотра сервера.
        /// </summary>
        public sealed record CheckPermissionsResult
        {
            /// <summary>
            /// Success and ErrorResult must agree: when Success is false, ErrorResult has to be
            /// non-null, because callers rely on MemberNotNullWhen and return it without a null
            /// check.
            /// </summary>
            public CheckPermissionsResult(bool Success, ActionResult? ErrorResult)
            {
                this.Success = Success;
                this.ErrorResult = ErrorResult;
            }

            /// <summary>
            /// Успешна ли проверка?
            /// </summary>
            [MemberNotNullWhen(false, nameof(ErrorResult))]
            public bool Success { get; init; }
            
            /// <summary>
            /// Содержимое ошибки проверки.
            /// </summary>
            public ActionResult? ErrorResult { get; init; }

            /// <summary>
            /// This allows positional use, such as var (ok, error) = result.
            /// </summary>
            public void Deconstruct(out bool Success, out ActionResult? ErrorResult)
            {
                Success = this.Success;
                ErrorResult = this.ErrorResult;
            }

            /// <inheritdoc/>
            public override string ToString()
            {
                // This gives the usual record text form, for example "CheckPermissionsResult {
                // Success = True, ErrorResult =  }".
                StringBuilder builder = new();
                builder.Append($"{nameof(CheckPermissionsResult)} {{ ");
                
                // A space goes before the closing brace only when PrintMembers wrote at least one
                // member.
                if (PrintMembers(builder))
                    builder.Append(' ');
                
                builder.Append('}');
                return builder.ToString();
            }
        }
    }
}
