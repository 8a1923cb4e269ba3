/*
 * Video server id held as validated upper-case hex text, with parsing helpers and a type converter
 * for string conversion.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace TelreRex.Enterprise.Domain.Shared;

/// <summary>
/// Идентификатор (ИНН) видеосервера: 22 шестнадцатеричных символа
/// </summary>
[TypeConverter(typeof(VideoServerIdTypeConverter))]
public sealed record VideoServerId : IServerId
{
    private const int Length = 22;

    /// <summary>
    /// The constructor is private, so instances come only through TryCreate and every one has
    /// passed validation.
    /// </summary>
    private VideoServerId(string internalId) => InternalId = internalId;

    public string InternalId { get; }

    public static bool TryCreate(string? value, [NotNullWhen(true)] out VideoServerId? id)
    {
        id = null;
        // Fails on null, on any length other than 22, or on any non-hex character.
        if (value is null || value.Length != Length || !value.All(char.IsAsciiHexDigit))
            return false;

        // Upper-casing makes ids that differ only in letter case equal, since record equality
        // compares the InternalId text.
        id = new VideoServerId(value.ToUpperInvariant());
        return true;
    }

    public static VideoServerId Parse(string value)
        => TryCreate(value, out var id) ? id : throw new FormatException($"'{value}' isn't VideoServerId");

    public static bool TryParse(string? value, IFormatProvider? provider, [NotNullWhen(true)] out VideoServerId? id)
        => TryCreate(value, out id);

    public override string ToString() => InternalId;
}

internal sealed class VideoServerIdTypeConverter : TypeConverter
{
    public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType)
        => sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

    public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value)
        => value is string text ? VideoServerId.Parse(text) : base.ConvertFrom(context, culture, value);
}
