/*
 * Reads two basic facts straight from kernel32, without WMI: the physical memory totals from
 * GlobalMemoryStatusEx and whether Windows power status reports a system battery from
 * GetSystemPowerStatus. A failed call gives no reading rather than an exception.
 */
using System.Runtime.InteropServices;

namespace CrashCart
{
    internal static class HealthBasics
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct MemoryStatusEx
        {
            internal uint Length, MemoryLoad;
            internal ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SystemPowerStatus
        {
            internal byte ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
            internal uint BatteryLifeTime, BatteryFullLifeTime;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetSystemPowerStatus(out SystemPowerStatus status);

        /// <summary>
        /// Total and available physical memory in bytes; both are 0 when Windows gives no reading.
        /// </summary>
        internal static bool TryMemory(out ulong total, out ulong available)
        {
            var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf(typeof(MemoryStatusEx)) };
            bool read = GlobalMemoryStatusEx(ref status);
            total = read ? status.TotalPhys : 0;
            available = read ? status.AvailPhys : 0;
            return read;
        }

        /// <summary>
        /// The physical memory Windows can use, which excludes memory reserved by hardware, or null
        /// without a reading.
        /// </summary>
        internal static ulong? UsableMemoryBytes()
        {
            ulong total, available;
            return TryMemory(out total, out available) ? total : (ulong?)null;
        }

        /// <summary>
        /// Battery flag 128 means no system battery, and 255 means the status is unknown, which
        /// does not count as no battery.
        /// </summary>
        internal static bool NoSystemBattery()
        {
            SystemPowerStatus status;
            return GetSystemPowerStatus(out status) && status.BatteryFlag != 255 && (status.BatteryFlag & 128) != 0;
        }
    }
}
