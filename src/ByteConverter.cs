/*
 * Converts text to bytes one character at a time, each byte being that character's position in a
 * resource-supplied alphabet, and raises ArgumentException for any character not in it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal static class ByteConverter
{
    private static readonly Dictionary<char, byte> CharValues = ResourceStrings.GetString(9733).Select((c, i) => new { Char = c, Value = (byte)i }).ToDictionary(o => o.Char, o => o.Value);

    public static byte[] ConvertToBytes(string text)
    {
        // Null input yields null, and empty input yields an empty array.
        if (text == null) return null;

        var data = new byte[text.Length];
        for (int i = 0; i < data.Length; i++)
        {
            data[i] = GetCharValue(text[i]);
        }
        return data;
    }

    private static byte GetCharValue(char character)
    {
        // The character is uppercased before lookup, so 'a' and 'A' give the same byte.
        if (CharValues.TryGetValue(char.ToUpper(character), out var value))
        {
            return value;
        }
        else
        {
            throw new ArgumentException($"Invalid character '{character}'", ResourceStrings.GetString(9792));
        }
    }
}
