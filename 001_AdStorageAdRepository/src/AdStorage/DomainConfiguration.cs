using System.Text;
using TelreRex.Enterprise.Storage.Properties;

namespace AdStorage;

/// <summary>
/// Подключение к домену (секция LdapConnection): сервер LDAP, учетная запись, домен, корень поиска и корневая группа
/// </summary>
public sealed record DomainConfiguration(string Address = "", int Port = 389, string Name = "", string Password = "", string Domain = "",
    string RootDistinguishedName = "", string? RootGroup = null)
{
    public bool Validate(StringBuilder? reporter)
    {
        var wrong = new[] { (Address, nameof(Address)), (Name, nameof(Name)), (RootDistinguishedName, nameof(RootDistinguishedName)) }
            .Where(p => string.IsNullOrWhiteSpace(p.Item1)).Select(p => p.Item2)
            .Concat(Port is > 0 and < 65536 ? [] : [nameof(Port)])
            .ToList();
        wrong.ForEach(name => reporter?.AppendLine(string.Format(Resource.ArgumentIsWrong, name)));
        return wrong.Count == 0;
    }
}
