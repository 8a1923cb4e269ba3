namespace TelreRex.Enterprise.Domain.Infrastructure;

/// <summary>
/// Способ шифрования данных: демо-режим или ключ Guardant
/// </summary>
public enum EncryptMethod
{
    Demo = 0,
    Key = 1
}

/// <summary>
/// Вектор инициализации (соль) шифрования
/// </summary>
public sealed record IV(byte[] Value);

/// <summary>
/// Зашифрованное значение и способ, которым оно зашифровано
/// </summary>
public sealed record EncryptedValue<T>(T Value, EncryptMethod Method);

/// <summary>
/// Хэш пароля и способ, которым он получен
/// </summary>
public sealed record Hash(byte[] Value, EncryptMethod EncryptMethod)
{
    public string ToBase64() => Convert.ToBase64String(Value);

    public static Hash CreateFromBase64(string value, EncryptMethod encryptMethod) => new(Convert.FromBase64String(value), encryptMethod);
}
