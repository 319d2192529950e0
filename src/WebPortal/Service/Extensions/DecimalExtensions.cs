using System.Globalization;

namespace WebPortal.Service.Extensions
{
    public static class DecimalExtensions
    {
        /// <summary>The value without trailing zeros; null for no value.</summary>
        public static string ToFormattedString(decimal? value)
        {
            return value?.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }
}
