namespace TelreRex.Enterprise.Domain.System;

public enum EnterpriseRoles
{
    /// <summary>
    /// Пользователь из локальной или LDAP-базы, который обладает профилем с внутренним id <see cref="Domain.UsersConfig.WellKnownUserIds.Admin"/>. Имеет доступ
    /// к управлению сущностями в разделе "Настройки".
    /// Этот профиль нельзя удалить в локальной базе, но можно удалить в LDAP-базе
    /// </summary>
    Admin,
    /// <summary>
    /// Applies to every user without the Admin profile described above.
    /// </summary>
    User
}
