/*
 * Converts a string to a nullable decimal, returning null for null, empty, whitespace-only or
 * unparseable input instead of throwing.
 */
using System;

namespace LORVOLIX.Extensions
{
    public static class StringExtensions
    {
        public static decimal? StringToDecimal(this string value_)
        {
            if (String.IsNullOrWhiteSpace(value_))
                return null;
            decimal b;
            if (Decimal.TryParse(value_, out b))
                return b;
            return null;
        }

    }
}
