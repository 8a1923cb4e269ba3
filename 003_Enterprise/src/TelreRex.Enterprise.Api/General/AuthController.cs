/*
 * Handles sign-in and token refresh for users. Login is open to anonymous callers: the
 * authentication service checks the credentials, an admin login also forces a license check, and a
 * JWT is returned for the authenticated user. Refresh requires an already authenticated caller and
 * issues a new token from the user record that is looked up by the caller's name.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;

using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.System;
using TelreRex.Enterprise.Domain.UsersConfig;

using static TelreRex.Enterprise.SDK.API.AuthenticationApi;

namespace TelreRex.Enterprise.Api.General;


/// <summary>
/// Контроллер авторизации и аутентификации пользователей
/// </summary>
[Authorize(AuthenticationSchemes = "Bearer,Negotiate")]
[ApiController]
[Route("api/[controller]")]
public sealed class AuthController : ControllerBase
   {
    #region Поля

    /// <summary>
    /// Репозиторий пользователей
    /// </summary>
    private readonly IAuthenticationService _authenticationService;
    /// <summary>
    /// Сервис контроля состояния лицензии
    /// </summary>
    private readonly ILicenseInformer       _licenseInformer;
    /// <summary>
    /// Создатель токенов Jwt
    /// </summary>
    private readonly IJwtFactory            _jwtFactory;
    /// <summary>
    /// Фабрика объектов формирования результатов 
    /// в протокол событий
    /// </summary>
    private readonly IWebApiReportersFactory _reportersFactory;

    #endregion // Поля

    #region Конструктор

    /// <summary>
    /// Создание контроллера
    /// </summary>
    public AuthController(IAuthenticationService authenticationService, 
                          ILicenseInformer licenseInformer,
                          IJwtFactory jwtFactory,
                          ITypedWebApiReportersFactory<AuthController> reportersFactory)
       {
        _authenticationService = authenticationService;
        _licenseInformer       = licenseInformer;
        _jwtFactory            = jwtFactory;
        _reportersFactory      = reportersFactory;
        }

    #endregion // Конструктор

    #region Методы

    /// <summary>
    /// Вход в систему
    /// </summary>
    [AllowAnonymous]
    [HttpPost("login")]
    public async Task<ActionResult<string>> LogInAsync([FromBody, BindRequired] Credentials credentials)
       {
        using IUserOperationReporter operationReporter = _reportersFactory.CreateUserOperationReporter(credentials.Login);

        // The login string is parsed into a UserName before authentication; the operation reporter
        // is created without an errors list, so a failure is answered by the generic Unauthorized
        // result below.
        AuthenticatedUser<EnterpriseRoles>? user = await _authenticationService.TryAuthenticateAsync(UserName.Parse(credentials.Login), 
                                                                                                     credentials.Password,
                                                                                                     operationReporter,
                                                                                                     HttpContext.RequestAborted);

        if (user == null)
           {
            return ErrorsFactory.Unauthorized(_reportersFactory.Localization);
            }

        // Проверяем лицензию
        if (user.Role == EnterpriseRoles.Admin)
           {
            using IGuardantErrorReporter ruleReporter = _reportersFactory.CreateGuardantErrorReporter();

            // The license check runs only for the Admin role, and its outcome is not inspected
            // here; the token is issued after it returns.
            _licenseInformer.ForceLicenseChecking(ruleReporter);
            }

        // The token is built from the authenticated user, which carries the role checked above.
        string token = _jwtFactory.CreateToken(user);

        return Ok(token); 
        }


    /// <summary>
    /// Обновляет Jwt токен пользователя
    /// </summary>
    /// <returns>Обновленный Jwt токен</returns>
    [HttpPost("refresh-token")]
    public async Task<ActionResult<string>> RefreshTokenAsync(CancellationToken cancellationToken)
       {
        // The name comes from the identity set by the Bearer or Negotiate scheme required by the
        // class attribute; without a name there is no user to refresh.
        string? userName = User.Identity?.Name;

        if (userName == null)
           {
            return ErrorsFactory.Unauthorized(_reportersFactory.Localization);
            }

        ErrorsList             errors           = new(16);
        using IUserOperationReporter operationReporter = _reportersFactory.CreateUserOperationReporter(userName, errors);

        // Проверяем существование пользователя по имени
        AuthenticatedUser<EnterpriseRoles>? user = await _authenticationService.TryGetUserByNameAsync(UserName.Parse(userName), 
                                                                                                      operationReporter, 
                                                                                                      cancellationToken);
        // The new token is made from the stored user rather than from the old token's claims, so a
        // name that no longer resolves gets the lookup errors instead of a token.
        if (user == null)
           {
            return errors.BuildResult(0);
            }

        // Unlike login, refresh does not force a license check, even for admins.
        string? token = _jwtFactory.CreateToken(user);

        return Ok(token);
        }

    #endregion // Методы
    }
