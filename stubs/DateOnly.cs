// Stand-in for System.DateOnly, which .NET Framework 4.8 lacks and no served package provides.
// It holds only the members BravaRix calls and keeps the date as a DateTime at midnight.
using System.Globalization;

namespace System;

public readonly struct DateOnly : IComparable<DateOnly>, IEquatable<DateOnly>, IFormattable
{
    private readonly DateTime _date;

    private DateOnly(DateTime date) => _date = date.Date;

    public static DateOnly MaxValue => new(DateTime.MaxValue);

    public static DateOnly FromDateTime(DateTime dateTime) => new(dateTime);

    public static DateOnly ParseExact(string s, string format, IFormatProvider? provider)
        => new(DateTime.ParseExact(s, format, provider));

    public static bool TryParseExact(string s, string format, IFormatProvider? provider, DateTimeStyles style, out DateOnly result)
    {
        var parsed = DateTime.TryParseExact(s, format, provider, style, out var date);
        result = new DateOnly(date);
        return parsed;
    }

    /// <summary>
    /// System.DateOnly.TryParse fails on input that carries a time of day; this stub accepts it and
    /// keeps only the date.
    /// </summary>
    public static bool TryParse(string s, out DateOnly result)
    {
        var parsed = DateTime.TryParse(s, out var date);
        result = new DateOnly(date);
        return parsed;
    }

    public int CompareTo(DateOnly other) => _date.CompareTo(other._date);

    public bool Equals(DateOnly other) => _date == other._date;

    public override bool Equals(object? obj) => obj is DateOnly other && Equals(other);

    public override int GetHashCode() => _date.GetHashCode();

    public string ToString(string? format, IFormatProvider? provider) => _date.ToString(format, provider);

    public static bool operator ==(DateOnly left, DateOnly right) => left.Equals(right);

    public static bool operator !=(DateOnly left, DateOnly right) => !left.Equals(right);

    public static bool operator >=(DateOnly left, DateOnly right) => left.CompareTo(right) >= 0;

    public static bool operator <=(DateOnly left, DateOnly right) => left.CompareTo(right) <= 0;
}
