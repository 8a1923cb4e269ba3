/*
 * Serves three authenticated GET endpoints that give a client application data about the caller:
 * the stored app profile bytes, the effective local security, and a short user description. Each
 * action first resolves the caller through ClaimsIdentityHelper from the request's claims or the
 * repository, and answers 401 with the collected errors when that fails. Each later step gets a
 * fresh ErrorsList and a matching reporter from the injected factory, so an error result carries
 * only the failures of the step that stopped the request. Each awaited repository or helper call
 * receives HttpContext.RequestAborted.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Api.UsersConfig.Converters;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.System;
using TelreRex.Enterprise.Domain.UsersConfig;
using UserDescription = TelreRex.Enterprise.SDK.API.UsersApi.UserDescription;
using TelreRex.Enterprise.SDK.Models.LocalSecurityApi;

namespace TelreRex.Enterprise.Api.UsersConfig
{
/// <summary>
/// Запросы наиболее общих данных о пользователях и их сессиях для использования в клиентских приложениях.
/// </summary>
/// <remarks>
/// P.S. Если в будущем надо будет реализовать доступы, которые будут выходить за рамки локальной безопасности,
/// то лучше снова разделить API для клиентов и админки. <br/>
/// Вместо этого можно было бы придумать сложную систему оп доступов для такой публичной функциональности,
/// но а данный момент анализ показал, что требуемая функциональность для клиентов совпадает с соответствующей для админки.
/// </remarks>
[Authorize(AuthenticationSchemes = "Bearer,Negotiate")]
[ApiController]
[Route("api/[controller]")]
public sealed class ClientSettingsController : ControllerBase
{
        private readonly IUsersProfilesRepository    _usersProfilesRepository;
        private readonly IUsersRepository            _usersRepository;
        private readonly IRolesRepository            _rolesRepository;
        private readonly IAuthenticationService      _authenticationService;
        /// <summary>
        /// The constructor receives the typed ITypedWebApiReportersFactory for this controller and
        /// keeps it through this base interface. Every action creates its reporters from it.
        /// </summary>
        private readonly IWebApiReportersFactory     _reportersFactory;

        
        public ClientSettingsController( IUsersProfilesRepository      usersProfilesRepository,
                                         IUsersRepository              usersRepository,
                                         IRolesRepository              rolesRepository,
                                         IAuthenticationService        authenticationService,
                                         ITypedWebApiReportersFactory<ClientSettingsController>  reportersFactory )
        {
                _usersProfilesRepository = usersProfilesRepository;
                _usersRepository         = usersRepository;
                _rolesRepository         = rolesRepository;
                _reportersFactory        = reportersFactory;

                _authenticationService = authenticationService;
        }

        /// <summary>
        /// Получить профиль приложения данного пользователя.
        /// </summary>
        [HttpGet("profile")]
        public async Task<IActionResult>   GetProfile()
        {
            var     errors       = new ErrorsList();
            // The reporter is built around this ErrorsList, and errors.BuildResult reads that list
            // afterwards. User.Identity?.Name may be null. The using declaration keeps the
            // reporter alive until the action returns.
            using var userOpReporter = _reportersFactory.CreateUserOperationReporter( User.Identity?.Name,
                                                                                      errors,
                                                                                      LogLevel.Error );
            var identity = await ClaimsIdentityHelper.TryGetUserFromClaimsOrRepository( User,
                                                                                        _authenticationService,
                                                                                        userOpReporter,
                                                                                        HttpContext.RequestAborted );
            // A null identity means the caller could not be resolved, so the request is rejected
            // with 401 and whatever the reporter recorded.
            if ( identity == null )
                return errors.BuildResult(401);

            // The list is replaced rather than reused, so errors from the identity step cannot
            // leak into the result of the profile lookup.
            errors = new ErrorsList();
            using var searchReporter = _reportersFactory.CreateSearchAllRolesForUserReporter( errors,
                                                                                              LogLevel.Error );
            var profileName = await _usersProfilesRepository.TryGetProfileNameForUser( identity.Id,
                                                                                       searchReporter,
                                                                                       HttpContext.RequestAborted );
            // A null name with no errors means the user has no profile assigned. That case returns
            // 200 with an empty byte array instead of an error. A null name with errors falls back
            // to BuildResult's default status.
            if ( profileName == null )
                return errors.HasErrors ? errors.BuildResult() : Ok( Array.Empty<byte>() );

            errors = new ErrorsList();
            using var fileOperationReporter = _reportersFactory.CreateFileOperationReporter( errors );
            var serializedProfile = await _usersProfilesRepository.TryGetAppProfileBytes( profileName,
                                                                                          fileOperationReporter,
                                                                                          HttpContext.RequestAborted );
            // The null-forgiving operator assumes that a lookup which reported no errors returned
            // bytes. The raw profile bytes are returned as they are stored, without parsing.
            return errors.HasErrors ? errors.BuildResult() : Ok( serializedProfile!);
        }

        [HttpGet("localSecurity")]
        public async Task<ActionResult<LocalSecurity>>   GetLocalSecurity()
        {
            var     errors       = new ErrorsList();
            using var userOpReporter = _reportersFactory.CreateUserOperationReporter( User.Identity?.Name,
                                                                                      errors,
                                                                                      LogLevel.Error );
            var identity = await ClaimsIdentityHelper.TryGetUserFromClaimsOrRepository( User,
                                                                                        _authenticationService,
                                                                                        userOpReporter,
                                                                                        HttpContext.RequestAborted );
            if ( identity == null )
                return errors.BuildResult(401);

            // The same searchReporter, and so the same ErrorsList, serves both the user lookup and
            // the role search below. A failure in either surfaces through this list.
            errors = new ErrorsList();
            using var searchReporter = _reportersFactory.CreateSearchAllRolesForUserReporter( errors,
                                                                                              LogLevel.Error );
            var user = await _usersRepository.TryGetUserByIdAsync( identity.Id,
                                                                   searchReporter,
                                                                   HttpContext.RequestAborted );
            // The identity was already resolved, so a missing user here is answered with
            // BuildResult's default status, not 401.
            if ( user == null )
                return errors.BuildResult();

            var roleIds = await RoleHelper.TryGetAllRolesForUserAsync( _rolesRepository,
                                                                       user.UserIdentity.Id,
                                                                       searchReporter,
                                                                       HttpContext.RequestAborted );
            // A null list signals a failed search. An empty list still continues, and local
            // security is then composed from no roles.
            if ( roleIds == null )
                return errors.BuildResult();

            errors = new ErrorsList();
            using var rolesReporter = _reportersFactory.CreateRolesOperationReporter( errors, LogLevel.Error );
            // Only the role ids are passed on. The method may return a default value, so success
            // is judged by the error list below and not by a null check.
            var localSecurity = await RoleHelper.GetComposedLocalSecurityOrDefaultAsync(
                                                               _rolesRepository,
                                                               roleIds.Select( r => r.Id ),
                                                               rolesReporter,
                                                               HttpContext.RequestAborted );
            if ( errors.HasErrors )
                return errors.BuildResult();

            // Merges the security composed from all of the user's roles with the local security
            // stored on the user's own properties. The precedence is set by
            // SubjectPropertiesHelper.Compose.
            var secContext = SubjectPropertiesHelper.Compose( localSecurity, user.Properties.LocalSecurity );

            // Maps the composed domain context to the SDK LocalSecurity model that the client
            // receives.
            var result = SubjectLocalSecurityConverter.Convert(secContext);
            return Ok(result);
        }

        [HttpGet("userDescription")]
        public async Task<ActionResult<UserDescription>>   GetUserDescription()
        {
            var      errors             = new ErrorsList();
            using var userOpReporter    = _reportersFactory.CreateUserOperationReporter( User.Identity?.Name,
                                                                                         errors,
                                                                                         LogLevel.Error );
            var identity = await ClaimsIdentityHelper.TryGetUserFromClaimsOrRepository( User,
                                                                                        _authenticationService,
                                                                                        userOpReporter,
                                                                                        HttpContext.RequestAborted );
            if ( identity == null )
                return errors.BuildResult(401);

            // Built from the resolved identity alone, with no further repository call, so this
            // endpoint fails only when the caller cannot be identified.
            var result = new UserDescription( identity.Id,
                                              identity.UserName);
            return Ok(result);
        }
}
}
