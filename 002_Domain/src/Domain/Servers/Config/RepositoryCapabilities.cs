namespace TelreRex.Enterprise.Domain.Servers.Config;

/// <summary>
/// Возможности репозитория конфигураций серверов
/// </summary>
[Flags]
public enum RepositoryCapabilities
{
    None = 0,
    Subscribe = 1,
    TryAdd = 2,
    Editable = 4,
    All = Subscribe | TryAdd | Editable
}
