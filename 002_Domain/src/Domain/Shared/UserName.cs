namespace TelreRex.Enterprise.Domain.Shared;

/// <summary>
/// Имя пользователя: домен (может быть пустым) и логин. Текстовая форма "DOMAIN\name" или "name"
/// </summary>
public sealed record UserName(string Domain, string Name)
{
    private const char Separator = '\\';

    public static UserName Empty { get; } = new(string.Empty, string.Empty);

    public static UserName Parse(string value)
    {
        var index = value.IndexOf(Separator);
        return index < 0
            ? new UserName(string.Empty, value)
            : new UserName(value[..index], value[(index + 1)..]);
    }

    public static UserName CreateFromEnvironment() => new(Environment.UserDomainName, Environment.UserName);

    /// <summary>
    /// Сравнение без учета регистра; пустой домен совпадает с любым
    /// </summary>
    public bool IsApproximatelyEqual(UserName other)
        => string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase)
           && (string.IsNullOrEmpty(Domain) || string.IsNullOrEmpty(other.Domain)
               || string.Equals(Domain, other.Domain, StringComparison.OrdinalIgnoreCase));

    public override string ToString() => string.IsNullOrEmpty(Domain) ? Name : $"{Domain}{Separator}{Name}";
}
