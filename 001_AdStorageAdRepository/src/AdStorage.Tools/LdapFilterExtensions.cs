namespace AdStorage.Tools;

public static class LdapFilterExtensions
{
    /// <summary>
    /// Двоичное значение (objectGUID) для фильтра LDAP: каждый байт как \xx
    /// </summary>
    public static string BuildFilterOctetString(this byte[] bytes) => string.Concat(bytes.Select(b => $"\\{b:x2}"));
}
