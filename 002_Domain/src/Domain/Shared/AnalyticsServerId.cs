/*
 * Analytics server id that wraps a Guid, with parsing helpers and a type converter so that string
 * values can be converted to it.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace TelreRex.Enterprise.Domain.Shared;

/// <summary>
/// Идентификатор сервера аналитики
/// </summary>
[TypeConverter(typeof(AnalyticsServerIdTypeConverter))]
public sealed record AnalyticsServerId(Guid InternalId) : IServerId
{
    /// <summary>
    /// Null or non-Guid text fails and leaves id null; Guid.TryParse accepts its usual formats,
    /// with or without braces and hyphens.
    /// </summary>
    public static bool TryCreate(string? value, [NotNullWhen(true)] out AnalyticsServerId? id)
    {
        id = Guid.TryParse(value, out var guid) ? new AnalyticsServerId(guid) : null;
        return id is not null;
    }

    public static AnalyticsServerId Parse(string value)
        => TryCreate(value, out var id) ? id : throw new FormatException($"'{value}' isn't AnalyticsServerId");

    /// <summary>
    /// provider is ignored; parsing is the same as in TryCreate.
    /// </summary>
    public static bool TryParse(string? value, IFormatProvider? provider, [NotNullWhen(true)] out AnalyticsServerId? id)
        => TryCreate(value, out id);

    /// <summary>
    /// Prints the Guid in its default hyphenated form, which TryCreate parses back.
    /// </summary>
    public override string ToString() => InternalId.ToString();
}

internal sealed class AnalyticsServerIdTypeConverter : TypeConverter
{
    public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType)
        => sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

    /// <summary>
    /// A string that is not a Guid throws FormatException; non-string values go to the base
    /// converter.
    /// </summary>
    public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value)
        => value is string text
            ? AnalyticsServerId.TryCreate(text, out var id) ? id : throw new FormatException($"'{text}' isn't AnalyticsServerId")
            : base.ConvertFrom(context, culture, value);
}
