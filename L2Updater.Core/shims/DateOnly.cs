using System.Globalization;

namespace System;

/// <summary>
/// Shim: .NET Framework 4.8 has no <c>DateOnly</c> and no package brings it. Only what NewsFeed and
/// MainForm call: exact parsing and formatting.
/// </summary>
public readonly record struct DateOnly(DateTime Value) : IFormattable {
    public static bool TryParseExact(string? s, string format, IFormatProvider? provider, DateTimeStyles style, out DateOnly result) {
        bool ok = DateTime.TryParseExact(s, format, provider, style, out DateTime value);
        result = new DateOnly(value.Date);
        return ok;
    }

    public string ToString(string? format, IFormatProvider? formatProvider) => Value.ToString(format ?? "d", formatProvider);
}
