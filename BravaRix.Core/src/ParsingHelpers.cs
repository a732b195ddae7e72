/*
 * Turns trimmed text fields into dates, integers, decimals and yes/no flags, using the invariant
 * culture and the fixed date format dd.MM.yyyy. The nullable variants return null for blank input
 * and throw on malformed text. ParseDate and ParseInt also throw on blank input, while
 * ParseDecimal treats blank as zero.
 */
using System.Globalization;

namespace BravaRix.Core;

internal static class ParsingHelpers
{
    public static bool IsDate(string value) => !string.IsNullOrWhiteSpace(value) &&
                                               DateOnly.TryParseExact(value.Trim(), "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

    public static DateOnly? ParseDateOrNull(string value) => string.IsNullOrWhiteSpace(value)
        ? null
        : DateOnly.ParseExact(value.Trim(), "dd.MM.yyyy", CultureInfo.InvariantCulture);

    public static DateOnly ParseDate(string value) => ParseDateOrNull(value) ?? throw new InvalidOperationException("Expected date value.");

    public static int? ParseIntOrNull(string value) => string.IsNullOrWhiteSpace(value)
        ? null
        : int.Parse(value.Trim(), CultureInfo.InvariantCulture);

    public static int ParseInt(string value) => ParseIntOrNull(value) ?? throw new InvalidOperationException("Expected integer value.");

    /// <summary>
    /// A comma is swapped for a dot first, so "2,50" parses as 2.50.
    /// </summary>
    public static decimal? ParseDecimalOrNull(string value) => string.IsNullOrWhiteSpace(value)
        ? null
        : decimal.Parse(value.Trim().Replace(',', '.'), CultureInfo.InvariantCulture);

    public static decimal ParseDecimal(string value) => ParseDecimalOrNull(value) ?? 0m;

    /// <summary>
    /// Only J, Y, T or TRUE count as true, in any letter case and with surrounding spaces ignored;
    /// any other text, including blank, gives false.
    /// </summary>
    public static bool ParseBool(string value)
    {
        var normalized = value.Trim().ToUpperInvariant();
        return normalized is "J" or "Y" or "T" or "TRUE";
    }
}
