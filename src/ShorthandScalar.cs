/*
 * Shared helpers for the comma-separated shorthand fields. Parsing trims the input and turns a
 * blank value, or a case-insensitive null literal when allowed, into null. Formatting writes null
 * as an empty string.
 */
using System;
using System.Globalization;
using YamlDotNet.Core;

namespace UsefulRunestones
{
    internal static class ShorthandScalar
    {
        internal static float? ParseOptionalFloat(string rawValue, string fieldName, string context, bool acceptNullLiteral)
        {
            string value = (rawValue ?? "").Trim();
            if (value.Length == 0 || acceptNullLiteral && string.Equals(value, "null", StringComparison.OrdinalIgnoreCase)) {
                return null;
            }

            // The invariant culture makes "0.5" parse the same on every system locale. NaN and
            // infinity are rejected even when TryParse accepts them.
            if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed)
                || float.IsNaN(parsed)
                || float.IsInfinity(parsed)) {
                throw new YamlException(context + " value '" + value + "' is not a valid " + fieldName + " number.");
            }

            return parsed;
        }

        internal static string FormatOptionalFloat(float? value)
        {
            if (!value.HasValue) {
                return "";
            }

            // The "R" format makes a written float parse back to the same value.
            return value.Value.ToString("R", CultureInfo.InvariantCulture);
        }

        internal static string? NormalizeOptionalString(string rawValue, bool acceptNullLiteral = false)
        {
            string value = (rawValue ?? "").Trim();
            return value.Length == 0 || acceptNullLiteral && string.Equals(value, "null", StringComparison.OrdinalIgnoreCase)
                ? null
                : value;
        }
    }
}
