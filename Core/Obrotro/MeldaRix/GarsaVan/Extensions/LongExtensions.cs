using System;

namespace Obrotro.MeldaRix.GarsaVan.Extensions
{
    /// <summary>
    ///  Long extensions for GarsaVan solution.
    /// </summary>
    public static class LongExtensions
    {
        static string[] FileSizeSuffixes = { "bytes", "KB", "MB", "GB" };
        /// <summary>
        ///  Converts long to corresponding file size string.
        /// </summary>
        /// <param name="size"> The size in bytes.</param>
        /// <returns> File size string. </returns>
        public static string ToFileSizeString(this long size)
        {
            // The log base 1024 picks the unit, so 1536 gives index 1 and "1.50 KB".
            int index = (int)Math.Log(size, 1024);
            // Zero gives a log of negative infinity and a negative size gives NaN, so both fall
            // back to plain bytes; sizes of 1024 GB or more do too.
            return (index >= 0 && index < FileSizeSuffixes.Length)
                ? string.Format("{0} {1}", (size / Math.Pow(1024, index)).ToString("F"), FileSizeSuffixes[index])
                : string.Format("{0} {1}", size, FileSizeSuffixes[0]);
        }
    }
}
