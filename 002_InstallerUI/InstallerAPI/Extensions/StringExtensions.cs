using System;
using System.Globalization;
using System.Text;

namespace InstallerAPI.Extensions
{
    public static class StringExtensions
    {
        public static bool IsNotNullOrWhiteSpace(this string value)
        {
            return !string.IsNullOrWhiteSpace(value);
        }

        /// <summary>
        /// The number in the text, or the default when the text is not an integer.
        /// </summary>
        public static int ParseInt(this string value, int defaultValue)
        {
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : defaultValue;
        }

        /// <summary>
        /// The number in the text, or the default when the text is not an integer.
        /// </summary>
        public static long ParseLong(this string value, long defaultValue)
        {
            return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : defaultValue;
        }

        /// <summary>
        /// The enum member named by the text (any case), or the enum's default when none is.
        /// </summary>
        public static TEnum ToEnumValue<TEnum>(this string value) where TEnum : struct
        {
            return Enum.TryParse(value, true, out TEnum result) ? result : default(TEnum);
        }

        /// <summary>
        /// True for an odd number, as a feature's Display value marks a feature shown expanded.
        /// </summary>
        public static bool IsOdd(this string value)
        {
            return value.ParseLong(0) % 2 != 0;
        }

        /// <summary>
        /// The packed form of a product code that Windows Installer uses in the registry: the
        /// first three groups reversed, the bytes of the last two with their digits swapped.
        /// </summary>
        public static string GetDarwinTransformation(this string productCode)
        {
            var hex = Guid.Parse(productCode).ToString("N").ToUpperInvariant();
            var sb = new StringBuilder(32);
            foreach (var (start, length) in new[] { (0, 8), (8, 4), (12, 4) })
            {
                for (var i = start + length - 1; i >= start; i--)
                {
                    sb.Append(hex[i]);
                }
            }
            for (var i = 16; i < 32; i += 2)
            {
                sb.Append(hex[i + 1]).Append(hex[i]);
            }
            return sb.ToString();
        }
    }
}
