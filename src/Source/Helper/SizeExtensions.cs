/*
 * Formats a byte count as text with a unit, e.g. 1536 bytes with one decimal place gives "1.5 KB".
 * The value is divided by 1024 for each step up in unit.
 */
namespace BelmeNo.Source.Helper
{
    public static class SizeExtensions
    {
        private static readonly string[] Suffixes = { "bytes", "KB", "MB", "GB", "TB" };

        /// <summary>
        /// 以 bytes、KB、MB、GB、TB 表示的大小，保留 decimalPlaces 位小数
        /// </summary>
        public static string SizeSuffix(this long value, int decimalPlaces)
        {
            int i = 0;
            decimal size = value;
            // The test compares the rounded value against 1000, not 1024, so 1023 with one decimal
            // place moves to KB and prints "1.0 KB" rather than "1023.0 bytes". At TB the loop
            // stops, so larger values stay in TB.
            while (decimal.Round(size, decimalPlaces) >= 1000 && i < Suffixes.Length - 1)
            {
                size /= 1024;
                i++;
            }
            return string.Format("{0} {1}", size.ToString("F" + decimalPlaces), Suffixes[i]);
        }
    }
}
