/*
 * Digit conversions for display and input, and the grouped form of the ten-digit device ID.
 */
namespace IxreVio;

internal static class QuavofenDisplay
{
    /// <summary>
    /// ASCII 0-9 become Persian ۰-۹; every other character is kept.
    /// </summary>
    internal static string FaDigits(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        var chars = text.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
            if (chars[i] is >= '0' and <= '9') chars[i] = (char)('۰' + (chars[i] - '0'));
        return new string(chars);
    }

    /// <summary>
    /// Persian ۰-۹ and Arabic-Indic ٠-٩ become ASCII 0-9; every other character is kept.
    /// </summary>
    internal static string AsciiDigits(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        var chars = text.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            if (chars[i] is >= '۰' and <= '۹') chars[i] = (char)('0' + (chars[i] - '۰'));
            else if (chars[i] is >= '٠' and <= '٩') chars[i] = (char)('0' + (chars[i] - '٠'));
        }
        return new string(chars);
    }

    /// <summary>
    /// Groups a ten-digit ID in threes from the left, as the ID field's placeholder shows, in
    /// Persian digits for display: 1234567890 gives "۱۲۳ ۴۵۶ ۷۸۹ ۰". Anything else is returned
    /// trimmed and unchanged.
    /// </summary>
    internal static string GroupId(string id)
    {
        var digits = AsciiDigits(id ?? "").Trim();
        if (digits.Length != 10 || !digits.All(char.IsAsciiDigit)) return digits;
        return FaDigits(digits.Substring(0, 3) + " " + digits.Substring(3, 3) + " " + digits.Substring(6, 3) + " " + digits.Substring(9));
    }
}
