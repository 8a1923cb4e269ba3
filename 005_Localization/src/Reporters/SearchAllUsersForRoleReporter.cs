/*
 * Reports missing roles during a search that starts from one root role. It keeps a success flag
 * that only the root role's absence clears. Other missing roles are still recorded as 404 errors
 * but leave the flag true.
 */
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Localization.Properties;

namespace TelreRex.Enterprise.Localization.Reporters;

/// <summary>
/// Класс отчетов операции выборки всех пользователей роли
/// </summary>
internal class SearchAllUsersForRoleReporter : RepositoryReporter, ISearchAllUsersForRoleReporter
{
    /// <summary>
    /// The role the search started from, compared with each role reported missing.
    /// </summary>
    private readonly RoleId _rootRoleId;
    /// <summary>
    /// Получить признак успеха операции
    /// </summary>
    public bool IsSuccess { get; private set; } = true;

    /// <summary>
    /// Конструктор
    /// </summary>
    public SearchAllUsersForRoleReporter(RoleId roleId, ILogger logger, IErrorsCollector? errors,
        LogLevel logLevel = LogLevel.Error, IDisposable? logScope = null)
        : base(logger, errors, logLevel, logScope)
    {
        _rootRoleId = roleId;
    }

    public void RoleNotFound(RoleId roleId)
    {
        if (roleId == _rootRoleId)
        {
            // Nothing sets the flag back, so it stays false. Example: root R1 missing makes
            // IsSuccess false; a later missing R2 adds an error and leaves it false.
            IsSuccess = false;
        }
        AddError(string.Format(Resource.RoleNotFoundTemplate, roleId), 404);
    }
}
