using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.FeatureManagement;

using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.System;
using TelreRex.Enterprise.SDK.API.StatusApi;
using TelreRex.Enterprise.SDK.API.VersionInfoApi;

using LicenseInfo = TelreRex.Enterprise.SDK.API.StatusApi.LicenseInfo;

namespace TelreRex.Enterprise.Api.General;

/// <summary>
/// Доступ к информации о состоянии сервера.
/// </summary>
/// <remarks>
/// Конструктор контроллера.
/// </remarks>
/// <param name="featureManager">Менеджер функционала.</param>
/// <param name="licenseInformer">Поставщик информации о лицензии.</param>
/// <param name="appInformation">Информация о приложении.</param>
/// <param name="timeService">Сервис времени.</param>
/// <param name="reportersFactory">Фабрика репортёров для Web API.</param>
[ApiController]
[Authorize(AuthenticationSchemes = "Bearer,Negotiate")]
[Route("api/[controller]")]
public sealed class StatusController(IFeatureManager featureManager, ILicenseInformer licenseInformer,
	IAppInformation appInformation, ILocalTimeService timeService,
	ITypedWebApiReportersFactory<StatusController> reportersFactory)
	: ControllerBase
{
	private readonly IFeatureManager _featureManager = featureManager;
	private readonly ILicenseInformer _licenseInformer = licenseInformer;
	private readonly IAppInformation _appInformation = appInformation;
	private readonly ILocalTimeService _timeService = timeService;
	private readonly IWebApiReportersFactory _reportersFactory = reportersFactory;

	/// <summary>
	/// Возвращает информацию о примененной лицензии.
	/// </summary>
	/// <param name="cancellationToken">Токен отмены.</param>
	/// <returns>Описание лицензии в формате JSON.</returns>
	[HttpGet("license")]
	[Authorize(Policy = "AdminRoleRequirements")]
	public async Task<ActionResult<LicenseInfo>> GetLicenseInfo(CancellationToken cancellationToken)
	{
		var errorsCollector = new ErrorsList(16);
		using (var errorReporter = _reportersFactory.CreateGuardantErrorReporter(errorsCollector))
		{
			// The check runs before the license info is read, so any errors it raises reach
			// errorsCollector through errorReporter and are available below.
			_licenseInformer.ForceLicenseChecking(errorReporter);
			var info = await _licenseInformer.GetLicenseInfoAsync(cancellationToken);

			// Errors found during this forced check replace those in info, with duplicates
			// removed. The errors are read while errorReporter is still in scope.
			return Ok(Convert(info with { Errors = errorsCollector.GetErrors().Distinct().ToList() }));
		}
	}

	/// <summary>
	/// Возвращает имена поддерживаемых функций.
	/// </summary>
	/// <param name="cancellationToken">Токен отмены.</param>
	/// <returns>Список имён включённых функций.</returns>
	[HttpGet("features")]
	public async Task<ActionResult<IReadOnlyList<string>>> GetFeaturesList(CancellationToken cancellationToken)
	{
		var result = new List<string>();
		await foreach (var feature in _featureManager.GetFeatureNamesAsync().WithCancellation(cancellationToken))
		{
			// The response lists only features that are currently enabled, not every registered
			// name.
			if (await _featureManager.IsEnabledAsync(feature))
				result.Add(feature);
		}

		return Ok(result);
	}

	/// <summary>
	/// Возвращает версию приложения.
	/// </summary>
	/// <returns>Информация о собранной версии.</returns>
	[HttpGet("versionInfo")]
	[AllowAnonymous]
	public ActionResult<VersionInfo> GetVersionInfo()
	{
		// AllowAnonymous lets unauthenticated callers reach this action despite the class-level
		// Authorize attribute.
		var versionInfo = new VersionInfo(_appInformation.ProductVersion, _appInformation.BuildTime, _appInformation.Branch, _appInformation.Hash);
		return Ok(versionInfo);
	}

	/// <summary>
	/// Получение времени сервера.
	/// </summary>
	/// <returns>Локальное время сервера.</returns>
	[HttpGet("time")]
	[Authorize(Policy = "DenyAnonymousAuthorizationRequirement")]
	public ActionResult<DateTime> GetTime()
	{
		// Unlike versionInfo, this action still needs an authenticated caller.
		return Ok(_timeService.GetOwnTime());
	}

	/// <summary>
	/// Maps the domain license to the SDK contract. Arguments are positional, so their order must
	/// follow the SDK LicenseInfo constructor.
	/// </summary>
	internal static LicenseInfo Convert(Domain.System.LicenseInfo info)
	{
		return new(info.IsDemo, info.MaxChannelsCount, info.UsedChannelsCount, info.MaxReservedChannelsCount,
			info.UserActionsLogging, info.EventsHandling, info.Errors);
	}
}
