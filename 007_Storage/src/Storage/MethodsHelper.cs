/*
 * Helpers for update methods: each returns the new value, or the old one when the new value is
 * null, and ORs into isChanged whether the result differs from the old value.
 */
namespace TelreRex.Enterprise.Storage;

/// <summary>
/// Применение необязательного нового значения (null — без изменений) с отметкой, изменилось ли значение
/// </summary>
internal static class MethodsHelper
{
    public static T ChangedOrNotValueMethod<T>(ref bool isChanged, T value, T? newValue) where T : struct =>
        ChangedOrNot(ref isChanged, value, newValue ?? value);

    public static string ChangedOrNotValueMethod(ref bool isChanged, string value, string? newValue) =>
        ChangedOrNot(ref isChanged, value, newValue ?? value);

    public static string? ChangedOrNotNullableValueMethod(ref bool isChanged, string? value, string? newValue) =>
        ChangedOrNot(ref isChanged, value, newValue ?? value);

    private static T ChangedOrNot<T>(ref bool isChanged, T value, T newValue)
    {
        // Example: value 5 with newValue 7 sets isChanged and returns 7; a null newValue yields 5
        // and leaves isChanged as it was, since |= never clears it.
        isChanged |= !EqualityComparer<T>.Default.Equals(value, newValue);
        return newValue;
    }
}
