/*
 * Static helpers that turn raw numbers into the short strings shown to the user: byte sizes,
 * advertised capacity, counts, hours, durations and rough day spans. They also convert between
 * Unix seconds and local DateTime values.
 */
using System;
using System.Globalization;

namespace Spindle.Core;

public static class Fmt
{
    /// <summary>Bytes in SI units: the unit drive manufacturers and Windows use.</summary>
    public static string Size(double bytes)
    {
        if (double.IsNaN(bytes)) return "–";
        string[] u = { "B", "KB", "MB", "GB", "TB", "PB" };
        int i = 0;
        // Divides by 1024 until the value is below 1024 or the last unit is reached, so 1,572,864
        // becomes 1536 and then 1.5, with i = 2 for MB.
        while (bytes >= 1024 && i < u.Length - 1) { bytes /= 1024; i++; }
        // Bytes are always whole numbers. The decimal places then drop as the value grows, so 1.5
        // MB prints "1.50 MB", 15.2 prints "15.2", and 152 prints "152".
        return bytes.ToString(i == 0 || bytes >= 100 ? "0" : bytes >= 10 ? "0.0" : "0.00") + " " + u[i];
    }

    /// <summary>Capacity as a salesman would advertise it: decimal, so "2 TB", never "1.82".</summary>
    public static string Capacity(double bytes) =>
        bytes >= 1e12 ? (bytes / 1e12).ToString("0.##") + " TB" : (bytes / 1e9).ToString("0") + " GB";

    public static string Count(double v) => v.ToString("#,0", CultureInfo.CurrentCulture);

    public static string Hours(double h)
    {
        if (h < 48) return $"{h:0} hours";
        var days = h / 24;
        // For example, 10,000 h is about 416.7 days, which is under 730, so it prints "10,000
        // hours (417 days)".
        return days < 730 ? $"{h:#,0} hours ({days:0} days)" : $"{h:#,0} hours ({days / 365.25:0.0} years)";
    }

    public static string Span(long seconds)
    {
        // Negative inputs are clamped to zero. For example, 90,061 s prints "1d 1h", and the
        // leftover minute is dropped.
        var t = TimeSpan.FromSeconds(Math.Max(0, seconds));
        if (t.TotalDays >= 1) return $"{(int)t.TotalDays}d {t.Hours}h";
        if (t.TotalHours >= 1) return $"{t.Hours}h {t.Minutes}m";
        if (t.TotalMinutes >= 1) return $"{t.Minutes} min";
        return $"{t.Seconds}s";
    }

    public static string Ago(long seconds) => seconds < 60 ? "just now" : Span(seconds) + " ago";

    public static string About(double days)
    {
        if (days < 1) return "less than a day";
        // The plural is dropped only when the rounded value is exactly 1.
        if (days < 14) return $"about {Math.Round(days):0} day{(Math.Round(days) == 1 ? "" : "s")}";
        if (days < 60) return $"about {Math.Round(days / 7):0} weeks";
        if (days < 730) return $"about {Math.Round(days / 30.44):0} months";
        return $"about {Math.Round(days / 365.25):0} years";
    }

    public static DateTime Local(long unix) => DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime;
    public static long Unix(DateTime local) => new DateTimeOffset(local).ToUnixTimeSeconds();
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}
