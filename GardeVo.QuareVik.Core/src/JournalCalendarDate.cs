/*
 * Validates ISO-style date strings, optionally with a time and an offset, and keeps only the
 * calendar day. Display reformats that day or returns the input unchanged.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace GardeVo.QuareVik.Core;

public static partial class JournalCalendarDate
{
    [GeneratedRegex(@"^\d{4}-\d{2}-\d{2}(?:[Tt ](?:[01]\d|2[0-3]):[0-5]\d(?::[0-5]\d(?:\.\d+)?)?(?:[Zz]|[+-](?:[01]\d|2[0-3]):?[0-5]\d)?)?$")]
    private static partial Regex IsoDate();

    public static DateTime? Parse(string value)
    {
        var trimmed = value.Trim();
        // The time and offset are checked and then dropped. A value with month 02 and day 30
        // passes the pattern but fails the exact parse.
        if (!IsoDate().IsMatch(trimmed) ||
            !DateTime.TryParseExact(
                trimmed.Substring(0, 10),
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var date))
        {
            return null;
        }

        return date;
    }

    public static string Display(string value) =>
        Parse(value)?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? value;
}
