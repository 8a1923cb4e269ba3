/*
 * Serializes the listed id types as JSON strings, both as values and as dictionary keys. The
 * factory accepts only the types in IdTypes and builds a generic converter for each one. That
 * converter writes ToString() and reads by calling the type's own static TryParse(string,
 * IFormatProvider, out T), found once per type through reflection. A string that fails to parse
 * raises a JsonException naming the text and the type.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;

namespace TelreRex.Enterprise.Api.Infrastructure.Serializers;

/// <summary>
/// Идентификаторы в JSON - строкой (и ключом словаря): ToString() при записи, их TryParse при чтении.
/// В маршруте и запросе их привязывает MVC сам, по тому же TryParse
/// </summary>
public sealed class IdJsonConverterFactory : JsonConverterFactory
{
    /// <summary>
    /// Any type added here needs a public static TryParse with exactly that signature; otherwise
    /// setting up its converter's static delegate fails.
    /// </summary>
    private static readonly Type[] IdTypes = [typeof(UserId), typeof(UserGroupId), typeof(RoleId), typeof(VideoServerId), typeof(AnalyticsServerId),
        typeof(ConfigGroupId), typeof(TriggerId), typeof(HandlingEventId), typeof(ToDoListId)];

    public override bool CanConvert(Type typeToConvert) => IdTypes.Contains(typeToConvert);

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options) =>
        (JsonConverter)Activator.CreateInstance(typeof(IdJsonConverter<>).MakeGenericType(typeToConvert))!;

    private sealed class IdJsonConverter<T> : JsonConverter<T>
    {
        private delegate bool TryParseHandler(string? value, IFormatProvider? provider, out T id);

        /// <summary>
        /// Bound once per closed generic type as a static readonly delegate, so the reflection is
        /// not repeated for each value.
        /// </summary>
        private static readonly TryParseHandler TryParse = typeof(T)
            .GetMethod(nameof(TryParse), [typeof(string), typeof(IFormatProvider), typeof(T).MakeByRefType()])!
            .CreateDelegate<TryParseHandler>();

        /// <summary>
        /// The provider is passed as null. On failure the message shows the raw text, for example
        /// 'abc' isn't RoleId.
        /// </summary>
        public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            TryParse(reader.GetString(), null, out T id) ? id : throw new JsonException($"'{reader.GetString()}' isn't {typeof(T).Name}");

        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) => writer.WriteStringValue(value!.ToString());

        /// <summary>
        /// Keys reuse Read, since GetString reads a property name token the same way as a string
        /// value.
        /// </summary>
        public override T ReadAsPropertyName(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            Read(ref reader, typeToConvert, options);

        public override void WriteAsPropertyName(Utf8JsonWriter writer, T value, JsonSerializerOptions options) =>
            writer.WritePropertyName(value!.ToString()!);
    }
}
