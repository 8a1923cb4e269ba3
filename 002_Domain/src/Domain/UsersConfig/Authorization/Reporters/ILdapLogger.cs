/*
 * Logger with one callback taking the exception from a failed LDAP connection.
 */
using System;

namespace TelreRex.Enterprise.Domain.UsersConfig;

public interface ILdapLogger
{
    void LdapConnectionFailed(Exception exception);
}
