using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared.Helpers;

public static class StringExtensions
{
    /// <summary>
    /// Ordinal and culture-independent; two nulls are equal.
    /// </summary>
    public static bool EqualsIgnoringCase(this string value, string other) => string.Equals(value, other, StringComparison.OrdinalIgnoreCase);

    public static string ToJson(this object value) => JsonConvert.SerializeObject(value);
}
