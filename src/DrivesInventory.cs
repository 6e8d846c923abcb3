/*
 * Words byte counts for the memory and space readings, and judges one volume's space reading. A
 * volume's reading is usable when its total is positive and its free space lies between zero and
 * that total, and it needs review when less than a tenth of it is free.
 */
using System.Globalization;

namespace CrashCart
{
    internal static class DrivesInventory
    {
        /// <summary>
        /// Worded like installed RAM: GiB with up to two decimals from 1 GiB upward, otherwise
        /// whole MiB. For example, 17,179,869,184 bytes give "16 GiB" and 512 MiB stays "512 MiB".
        /// </summary>
        internal static string Capacity(long bytes)
        {
            if (bytes >= (1L << 30)) return (((decimal)bytes) / (1L << 30)).ToString("0.##", CultureInfo.CurrentCulture) + " GiB";
            return (bytes >> 20) + " MiB";
        }

        internal sealed class Volume
        {
            internal long Free, Total;
            internal bool HasUsableCapacity { get { return Total > 0 && Free >= 0 && Free <= Total; } }
            internal bool NeedsSpaceReview { get { return HasUsableCapacity && Free < Total / 10; } }
        }
    }
}
