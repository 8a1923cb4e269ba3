namespace TelreRex.Enterprise.Domain.Shared;

/// <summary>
/// Адрес сервера
/// </summary>
public sealed record ServerAddress(Uri Uri)
{
    public override string ToString() => Uri.ToString();
}
