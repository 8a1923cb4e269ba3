/*
 * Adapts a reporter for many roles to the single-role reporter interface, so a lookup of one role
 * can report through it. It keeps the role id it was made for and adds that id when the role is
 * not found; every other report passes through unchanged. Dispose does nothing, because the
 * wrapper owns no resources and the wrapped reporter belongs to the caller.
 */
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.UsersConfig;

/// <summary>
/// Отчеты операции над одной ролью, переданные отчету операции над ролями: RoleNotFound() - RoleNotFound(roleId)
/// </summary>
public sealed class RoleOperationReporterWrapper : IRoleOperationReporter
{
    private readonly RoleId _roleId;
    private readonly IRolesOperationReporter _reporter;

    public RoleOperationReporterWrapper(RoleId roleId, IRolesOperationReporter reporter)
    {
        _roleId = roleId;
        _reporter = reporter;
    }

    public void Dispose() { }
    public void RoleNotFound() => _reporter.RoleNotFound(_roleId);
    public void OperationCanceled() => _reporter.OperationCanceled();
    public void NotImplemented(string operationDescription = "") => _reporter.NotImplemented(operationDescription);
    public void UnknownError(Exception ex) => _reporter.UnknownError(ex);
    public void UnsupportedType(Type type) => _reporter.UnsupportedType(type);
    public void UnsupportedEnumValue(object value) => _reporter.UnsupportedEnumValue(value);
    public void ConnectionClosed(Exception ex) => _reporter.ConnectionClosed(ex);
    public void InsufficientAccessRights(Exception ex) => _reporter.InsufficientAccessRights(ex);
    public void DatabaseIntegrityViolated(string message) => _reporter.DatabaseIntegrityViolated(message);
}
