namespace TelreRex.Enterprise.Domain.Shared.Security;

/// <summary>
/// Уровень доступа пользователя к событиям видеосервера. Значение для пользователя совпадает со значением на сервере
/// </summary>
public readonly record struct AccessLevel(int Value) : IComparable<AccessLevel>
{
    public static AccessLevel ZeroLevel { get; } = new(0);
    public static AccessLevel MaxUserLevel { get; } = new(255);

    public static AccessLevel FromUserFriendlyValue(int value) => new(value);

    public int ToUserFriendlyValue() => Value;

    public int ToServerValue() => Value;

    public int CompareTo(AccessLevel other) => Value.CompareTo(other.Value);
}
