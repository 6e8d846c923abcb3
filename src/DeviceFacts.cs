/*
 * Gathers a plain-language hardware summary and drive-health summary from Windows Management
 * Instrumentation (WMI), with registry and power-status fallbacks. DeviceFacts.Collect runs its
 * queries in a fixed order: computer system, processors and memory modules first, then optional
 * firmware and usable-memory fallbacks, then a battery comparison. Each query is wrapped in a
 * Readings object, which turns expected failures into a short issue text instead of an exception.
 * DriveStatus streams one health value per physical disk into a Counts tally, then turns the
 * totals into a heading, detail and advice. Only cancellation and unexpected exceptions escape
 * either path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;

namespace CrashCart
{
    /// <summary>
    /// Immutable snapshot of one hardware and battery check; every text field is already worded for
    /// display, and Unavailable marks a value that could not be trusted.
    /// </summary>
    internal sealed class DeviceFacts
    {
        /// <summary>
        /// Taken at the start of Collect, before any query runs, so it marks when the check began.
        /// </summary>
        internal readonly DateTimeOffset CheckedAt;
        internal readonly string Manufacturer;
        internal readonly string Model;
        internal readonly string Processor;
        internal readonly string Memory;
        internal readonly string HardwareNote;
        internal readonly string HardwareSource;
        internal readonly string BatteryHeading;
        internal readonly string BatteryDetail;
        internal readonly string BatteryAdvice;
        internal readonly string BatterySource;
        /// <summary>
        /// Set only when Compare succeeds; null when there was no comparison, when the ratio is
        /// under 1%, or when it is above 99% but below 100%.
        /// </summary>
        internal readonly int? CapacityPercent;

        /// <summary>
        /// Each value selects a WMI class and column list in Query; Collect uses the first three
        /// and Battery the last three.
        /// </summary>
        internal enum Source { SystemInfo, Processors, Modules, Battery, Design, Full }
        private const string HardwareOrigin = "Windows WMI • Win32_ComputerSystem, Win32_Processor and Win32_PhysicalMemory";
        private const string BatteryOrigin = "Windows WMI • Win32_Battery";
        private const string DesignOrigin = "Windows WMI • Win32_Battery and BatteryStaticData";
        private const string DriverOrigin = "Windows WMI • Win32_Battery, BatteryStaticData and BatteryFullChargedCapacity";
        private const string Missing = "Unavailable";

        internal DeviceFacts(DateTimeOffset checkedAt,
            string manufacturer, string model, string processor, string memory,
            string hardwareNote, string hardwareSource, string batteryHeading,
            string batteryDetail, string batteryAdvice, string batterySource,
            int? capacityPercent)
        {
            CheckedAt = checkedAt;
            Manufacturer = manufacturer; Model = model; Processor = processor; Memory = memory;
            HardwareNote = hardwareNote; HardwareSource = hardwareSource;
            BatteryHeading = batteryHeading; BatteryDetail = batteryDetail;
            BatteryAdvice = batteryAdvice; BatterySource = batterySource;
            CapacityPercent = capacityPercent;
        }

        internal static DeviceFacts Read(CancellationToken token)
        {
            // Connects the real WMI, registry, memory and power-status sources to Collect, which
            // takes them as delegates so other sources can be used in their place.
            return Collect(token, delegate(Source source)
            {
                return Query(source, token);
            }, delegate()
            {
                return ReadFirmware();
            }, delegate()
            {
                return HealthBasics.UsableMemoryBytes();
            }, delegate()
            {
                return HealthBasics.NoSystemBattery();
            });
        }

        /// <summary>
        /// Returns exactly three raw values in a fixed order (manufacturer, product name, first
        /// processor name), any of which may be null; Collect ignores the result unless it has
        /// three entries.
        /// </summary>
        private static object[] ReadFirmware()
        {
            return new object[]
            {
                Microsoft.Win32.Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS",
                    "SystemManufacturer", null),
                Microsoft.Win32.Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS",
                    "SystemProductName", null),
                Microsoft.Win32.Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0",
                    "ProcessorNameString", null)
            };
        }

        private static object[][] Query(Source source, CancellationToken token)
        {
            var scope = "root\\cimv2";
            string className;
            string[] names;
            switch (source)
            {
                case Source.SystemInfo:
                    className = "Win32_ComputerSystem";
                    names = new[] { "Manufacturer", "Model" };
                    break;
                case Source.Processors:
                    className = "Win32_Processor"; names = new[] { "Name" };
                    break;
                case Source.Modules:
                    className = "Win32_PhysicalMemory"; names = new[] { "Capacity" };
                    break;
                case Source.Battery:
                    className = "Win32_Battery"; names = new[] { "DesignCapacity", "FullChargeCapacity" };
                    break;
                case Source.Design:
                    scope = "root\\wmi"; className = "BatteryStaticData";
                    names = new[] { "Active", "Tag", "Capabilities", "DesignedCapacity" };
                    break;
                case Source.Full:
                    scope = "root\\wmi"; className = "BatteryFullChargedCapacity";
                    names = new[] { "Active", "Tag", "FullChargedCapacity" };
                    break;
                default: throw new ArgumentOutOfRangeException("source");
            }
            // One limit covers both connecting and each enumeration wait, so a slow provider fails
            // as a timeout rather than hanging the check.
            var limit = TimeSpan.FromMilliseconds(1400);
            var connection = new ConnectionOptions { Timeout = limit };
            var searchScope = new ManagementScope(scope, connection);
            var query = new ObjectQuery("SELECT " + string.Join(",", names) + " FROM " + className);
            var rows = new List<object[]>();
            var options = new EnumerationOptions
            {
                ReturnImmediately = true,
                Rewindable = false,
                Timeout = limit
            };
            using (var searcher = new ManagementObjectSearcher(searchScope, query, options))
            using (var results = searcher.Get())
            {
                foreach (ManagementObject result in results)
                {
                    // Each result object is disposed as soon as its values are copied, and
                    // cancellation is checked once per row.
                    using (result)
                    {
                        token.ThrowIfCancellationRequested();
                        // More than 256 rows raises InvalidDataException, which Readings reports
                        // as "Inconsistent data".
                        if (rows.Count >= 256)
                        {
                            throw new InvalidDataException("Unexpected row count.");
                        }
                        var row = new object[names.Length];
                        // Values keep the order of names, so callers read them by position; for
                        // Design, column 3 is DesignedCapacity.
                        for (var i = 0; i < names.Length; i++) { row[i] = result[names[i]]; }
                        rows.Add(row);
                    }
                }
            }
            return rows.ToArray();
        }

        /// <summary>
        /// Accepts only a string that looks like a real name; anything else, including null or a
        /// non-string value, becomes Unavailable.
        /// </summary>
        private static string Label(object raw, int limit)
        {
            var s = raw as string;
            if (string.IsNullOrWhiteSpace(s) || s.Length > 256) { return Missing; }
            // Trims and collapses runs of spaces, so "  A   B " becomes "A B" before the length
            // limit is applied.
            var clean = Regex.Replace(s.Trim(), " +", " ");
            // Rejects control and separator characters, slashes, angle brackets, and text with an
            // @ between non-space characters.
            if (clean.Length > limit || Regex.IsMatch(clean, @"[\p{C}\p{Zl}\p{Zp}\\/<>]|\S@\S")) { return Missing; }
            // Common placeholder texts, all zeros or all dashes count as unavailable, ignoring
            // case.
            if (Regex.IsMatch(clean, @"^(?:to be filled by o\.?e\.?m\.?|system (?:manufacturer|product name|model)|default string|unknown|none|o\.?e\.?m\.?|not (?:available|applicable|specified)|0+|-+)$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) { return Missing; }
            Guid id;
            // A value that parses as a GUID is also treated as unavailable.
            return Guid.TryParse(clean, out id) ? Missing : clean;
        }

        /// <summary>
        /// Reports a single name when every processor row agrees; for example, two rows both
        /// labelled X give "2 × X".
        /// </summary>
        private static string Cpu(Readings rows)
        {
            if (rows.Issue != null) { return rows.Issue; }
            if (rows.Rows.Length == 0) { return Missing; }
            var name = Label(rows.At(0, 0), 110);
            if (rows.Rows.Length == 1 || name == Missing) { return name; }
            for (var i = 1; i < rows.Rows.Length; i++)
            {
                var next = Label(rows.At(i, 0), 110);
                // One unreadable name among several makes the whole result Unavailable rather than
                // showing a partial list.
                if (next == Missing) { return Missing; }
                if (next != name) { return rows.Rows.Length + " processors with different models"; }
            }
            return rows.Rows.Length + " × " + name;
        }

        /// <summary>
        /// Adds up module capacities in bytes and formats the total in GiB from 1 GiB upward,
        /// otherwise in MiB.
        /// </summary>
        private static string Ram(Readings rows)
        {
            if (rows.Issue != null) { return rows.Issue; }
            if (rows.Rows.Length == 0) { return Missing; }
            ulong total = 0;
            foreach (var row in rows.Rows)
            {
                if (row == null || row.Length < 1 || !(row[0] is ulong)) { return Missing; }
                var capacity = (ulong)row[0];
                // Each module must be at least 1 MiB and a whole number of MiB, and the addition
                // must not overflow; otherwise the total is Unavailable.
                if (capacity < (1UL << 20) || (capacity & ((1UL << 20) - 1)) != 0 || capacity > ulong.MaxValue - total) { return Missing; }
                total += capacity;
            }
            // Two modules of 8,589,934,592 bytes give 17,179,869,184, shown as "16 GiB"; 1,536 MiB
            // shows as "1.5 GiB"; 512 MiB stays "512 MiB".
            if (total >= (1UL << 30))
            {
                var gibibytes = ((decimal)total) / (1L << 30);
                return gibibytes.ToString("0.##", CultureInfo.CurrentCulture) + " GiB";
            }
            return (total >> 20) + " MiB";
        }
        /// <summary>
        /// Outcome of the battery check; only Compare supplies a Percent.
        /// </summary>
        private sealed class Capacity
        {
            internal readonly string Heading, Detail, Advice, Origin;
            internal readonly int? Percent;
            internal Capacity(string heading, string detail, string advice, string origin, int? percent = null)
            { Heading = heading; Detail = detail; Advice = advice; Origin = origin; Percent = percent; }
        }

        /// <summary>
        /// Every battery path that cannot compare ends here, with the same heading and advice and
        /// no percentage.
        /// </summary>
        private static Capacity Gap(string detail, string origin)
        {
            return new Capacity("Capacity comparison unavailable", detail,
                "If battery life is a concern, check the battery information from your PC maker. You can still use the main check for current charge.",
                origin);
        }
        /// <summary>
        /// Any value that is not a uint reads as 0, which Known then treats as unknown, as it does
        /// uint.MaxValue.
        /// </summary>
        private static uint Number(object value) { return value is uint ? (uint)value : 0u; }
        private static bool Known(uint n) { return n != 0u && n != uint.MaxValue; }

        private static Capacity Compare(uint design, uint full, string origin)
        {
            // Both readings must be known, the design between 1,000 and 500,000 mWh, and the
            // full-charge value no higher than 500,000 or the design.
            if (!Known(design) || !Known(full)) { return Gap("Windows did not supply both usable capacity readings.", origin); }
            if (design < 1000u || design > 500000u || full > 500000u) { return Gap("The reported capacity is outside the range this laptop check can compare.", origin); }
            if (full > design) { return Gap("The full-charge estimate exceeds the design rating. This can happen with a new battery or a changing estimate.", origin); }
            // Example: design 50,000 and full 42,000 give 84, shown as "about 84%"; 99.5 would
            // show "over 99%" and 0.4 "less than 1%".
            var percent = 100m * full / design;
            var rounded = (int)decimal.Round(percent, 0, MidpointRounding.AwayFromZero);
            var displayed = percent < 1m ? "less than 1%" : (percent > 99m && percent < 100m) ? "over 99%" : "about " + rounded + "%";
            var detail = "Windows estimates " + full.ToString("N0", CultureInfo.CurrentCulture) +
                " mWh at full charge, " + displayed + " of the original " +
                design.ToString("N0", CultureInfo.CurrentCulture) + " mWh design capacity.";
            // The two wording-only cases return no percentage, so only a rounded value that the
            // text states is passed on.
            return new Capacity("Estimated full-charge capacity", detail,
                "This estimate differs from today’s charge level. It cannot tell you how long a charge will last or whether you need a replacement.",
                origin, (percent < 1m || (percent > 99m && percent < 100m)) ? (int?)null : rounded);
        }

        /// <summary>
        /// Tries Win32_Battery first; if either value is unknown there, it pairs BatteryStaticData
        /// with BatteryFullChargedCapacity through a matching Tag.
        /// </summary>
        private static Capacity Battery(Func<Source, object[][]> fetch, CancellationToken token, Func<bool> noSystemBattery)
        {
            var list = new Readings(Source.Battery, fetch, token);
            // The power-status check is called only when the battery list failed or was empty, and
            // it decides between "no battery" and the other messages.
            if ((list.Issue != null || list.Rows.Length == 0) &&
                noSystemBattery != null && noSystemBattery())
            {
                return new Capacity("No system battery reported",
                    "Windows power status reports no system battery. " +
                    (list.Issue == null
                        ? "This is common on desktops."
                        : "Battery inventory was limited. " + list.Issue + "."),
                    "If you expected a battery, check the power settings in Windows.",
                    "Windows power status and Win32_Battery");
            }
            if (list.Issue != null) { return Gap(list.Issue + ". Windows could not list the battery readings.", BatteryOrigin); }
            if (list.Rows.Length == 0)
            {
                return new Capacity("No battery listed by Windows",
                    "This is common on desktops. A missing listing cannot confirm that the PC has no battery.",
                    "If you expected a battery, check the battery icon and power settings in Windows.", BatteryOrigin);
            }
            // Several batteries are never compared, because their values could not be paired
            // reliably.
            if (list.Rows.Length != 1) { return Gap("Windows lists more than one battery. This check cannot compare them individually.", BatteryOrigin); }
            var design = Number(list.At(0, 0));
            var full = Number(list.At(0, 1));
            // When Win32_Battery gives both values, the root\wmi classes are never queried.
            if (Known(design) && Known(full)) { return Compare(design, full, BatteryOrigin); }

            var metadata = new Readings(Source.Design, fetch, token);
            if (metadata.Issue != null) { return Gap(metadata.Issue + ". The battery design data could not be checked.", DesignOrigin); }
            // Equals with true requires a boxed bool true; null or false fails the check.
            if (metadata.Rows.Length != 1 || !Equals(metadata.At(0, 0), true))
            { return Gap("Windows did not report a single active battery design.", DesignOrigin); }
            // Only the top three capability bits are tested: the highest must be set and the next
            // two clear.
            if ((Number(metadata.At(0, 2)) & 0xE0000000u) != 0x80000000u)
            { return Gap("Windows could not confirm an ordinary system battery reporting capacity in milliwatt-hours.", DesignOrigin); }
            var designNumber = Number(metadata.At(0, 3));
            var identifier = Number(metadata.At(0, 1));
            // The design value is what gets compared, and the Tag is needed to match the
            // full-charge row below.
            if (!Known(designNumber) || !Known(identifier))
            { return Gap("The battery design or matching information is missing.", DesignOrigin); }

            var driver = new Readings(Source.Full, fetch, token);
            if (driver.Issue != null) { return Gap(driver.Issue + ". The full-charge estimate could not be checked.", DriverOrigin); }
            // The full-charge row must be the only one, active, and carry the same Tag as the
            // design row.
            if (driver.Rows.Length != 1 || !Equals(driver.At(0, 0), true) ||
                Number(driver.At(0, 1)) != identifier)
            { return Gap("The two readings could not be matched to one active battery. Try again if the battery changed.", DriverOrigin); }
            var driverFull = Number(driver.At(0, 2));
            // A Win32_Battery value that was known must agree exactly with its root\wmi
            // counterpart. Example: design 50,000 and full 0 there, then root\wmi design 50,000
            // and full 42,000 with Tag 1 in both, gives about 84%.
            if ((Known(design) && design != designNumber) || (Known(full) && full != driverFull))
            { return Gap("The battery readings disagree. Check again after Windows updates its estimates.", DriverOrigin); }
            return Compare(designNumber, driverFull, DriverOrigin);
        }

        /// <summary>
        /// The three optional delegates are fallbacks; passing null skips that fallback.
        /// Cancellation raises OperationCanceledException, while data failures become text.
        /// </summary>
        internal static DeviceFacts Collect(CancellationToken token, Func<Source, object[][]> fetch, Func<object[]> firmware = null, Func<ulong?> usableMemory = null, Func<bool> noSystemBattery = null)
        {
            var checkedAt = DateTimeOffset.Now;
            var system = new Readings(Source.SystemInfo, fetch, token);
            // Manufacturer and model need exactly one system row; a query failure shows its issue
            // text in their place.
            var manufacturer = system.Issue ?? (system.Rows.Length == 1 ? Label(system.At(0, 0), 80) : Missing);
            var model = system.Issue ?? (system.Rows.Length == 1 ? Label(system.At(0, 1), 80) : Missing);
            var processors = new Readings(Source.Processors, fetch, token);
            var processor = Cpu(processors);
            var modules = new Readings(Source.Modules, fetch, token);
            var memory = Ram(modules);
            // The reassuring note appears only when all three queries succeeded and every value is
            // usable; later fallbacks replace it.
            var note = system.Issue == null && processors.Issue == null && modules.Issue == null &&
                       manufacturer != Missing && model != Missing && processor != Missing && memory != Missing
                ? "Installed RAM is the total Windows reports for memory modules. Usable memory can be lower. Hardware names alone cannot establish a fault."
                : "Some details were missing or unclear. Check Settings under System, then About. This inventory does not test the hardware for faults.";
            var source = HardwareOrigin;
            bool usedFirmware = false;
            bool usedProcessor = false;
            bool usedMemory = false;
            // Firmware is read only when a query returned no rows (which includes a failed query),
            // not when rows exist but a label was rejected.
            if (firmware != null && (system.Rows.Length == 0 || processors.Rows.Length == 0))
            {
                object[] direct;
                try { direct = firmware(); }
                catch (System.Security.SecurityException) { direct = null; }
                catch (System.UnauthorizedAccessException) { direct = null; }
                catch (System.IO.IOException) { direct = null; }
                // The firmware delegate takes no token, so cancellation is checked right after it
                // returns.
                token.ThrowIfCancellationRequested();
                if (direct != null && direct.Length == 3)
                {
                    if (system.Rows.Length == 0)
                    {
                        var firmwareManufacturer = Label(direct[0], 80);
                        var firmwareModel = Label(direct[1], 80);
                        // A firmware value replaces the WMI text only when it passes Label, so an
                        // issue text stays if the registry also has nothing usable.
                        if (firmwareManufacturer != Missing) { manufacturer = firmwareManufacturer; usedFirmware = true; }
                        if (firmwareModel != Missing) { model = firmwareModel; usedFirmware = true; }
                    }
                    if (processors.Rows.Length == 0)
                    {
                        var firmwareProcessor = Label(direct[2], 110);
                        if (firmwareProcessor != Missing) { processor = firmwareProcessor; usedProcessor = true; }
                    }
                }
            }
            // Usable memory is used only when installed memory could not be totalled.
            if (usableMemory != null && (modules.Issue != null || memory == Missing))
            {
                var usable = usableMemory();
                token.ThrowIfCancellationRequested();
                // At least 1 MiB and no more than long.MaxValue, so the cast to long cannot
                // overflow.
                if (usable.HasValue && usable.Value >= (1UL << 20) && usable.Value <= (ulong)long.MaxValue)
                {
                    memory = DrivesInventory.Capacity((long)usable.Value) + " usable";
                    usedMemory = true;
                }
            }
            if (usedFirmware || usedProcessor || usedMemory)
            {
                // The first issue among the three queries, in query order, is included in the
                // rewritten note.
                var core = system.Issue ?? processors.Issue ?? modules.Issue;
                note = "Windows inventory is incomplete. " + (core == null ? "" : core + ". ");
                if (usedFirmware) { source += " + BIOS registry"; note += "PC details come from firmware. "; }
                if (usedProcessor) { source += " + CPU registry"; note += "Only the first processor is shown. "; }
                if (usedMemory) { source += " + GlobalMemoryStatusEx"; note += "Usable RAM excludes reserved memory. Installed RAM is unknown."; }
                else { note += memory == Missing || modules.Issue != null ? "Installed RAM is unknown." : "RAM shows installed capacity."; }
            }
            // The battery check runs after all hardware fallbacks, and its result is copied field
            // by field into the snapshot.
            var capacity = Battery(fetch, token, noSystemBattery);
            token.ThrowIfCancellationRequested();
            return new DeviceFacts(checkedAt, manufacturer, model, processor, memory, note, source,
                capacity.Heading, capacity.Detail, capacity.Advice, capacity.Origin, capacity.Percent);
        }

        /// <summary>
        /// Runs one fetch and stores either its rows or a short issue text; Rows is never null, so
        /// callers can test Rows.Length even after a failure.
        /// </summary>
        private sealed class Readings
        {
            internal readonly object[][] Rows;
            internal readonly string Issue;
            internal Readings(Source source, Func<Source, object[][]> fetch, CancellationToken token)
            {
                // Cancelling before the fetch avoids starting a WMI query that is no longer
                // wanted.
                token.ThrowIfCancellationRequested();
                Rows = new object[0][];
                try
                {
                    // A null result from the fetch leaves the empty array in place.
                    Rows = fetch(source) ?? Rows;
                }
                catch (System.UnauthorizedAccessException) { Issue = "Access denied"; }
                catch (System.Security.SecurityException) { Issue = "Access denied"; }
                catch (System.TimeoutException) { Issue = "Timed out"; }
                catch (System.Management.ManagementException error)
                {
                    // WMI status codes for access denied and timeout get the same wording as the
                    // matching .NET exceptions.
                    Issue = error.ErrorCode == ManagementStatus.AccessDenied
                        ? "Access denied"
                        : error.ErrorCode == ManagementStatus.Timedout ? "Timed out" : "Windows data unavailable";
                }
                catch (System.Runtime.InteropServices.COMException error)
                {
                    // This HRESULT is reported as access denied; every other COM error counts as
                    // general unavailability.
                    Issue = error.ErrorCode == unchecked((int)0x80070005) ? "Access denied" : "Windows data unavailable";
                }
                catch (System.NotSupportedException) { Issue = "Unsupported by Windows"; }
                catch (System.IO.InvalidDataException) { Issue = "Inconsistent data"; }
                // Checked again after the fetch, so a query that finished after cancellation does
                // not lead to more work.
                token.ThrowIfCancellationRequested();
            }
            internal object At(int row, int col)
            {
                // A row or column past the end, or a null row, gives null; Number and Label then
                // treat it as unknown.
                return row < Rows.Length && Rows[row] != null && col < Rows[row].Length ? Rows[row][col] : null;
            }
        }
    }

    /// <summary>
    /// Display text for the drive summary; Source always names the WMI class that was counted.
    /// </summary>
    internal sealed class DriveStatusResult
    {
        internal readonly string Heading;
        internal readonly string Detail;
        internal readonly string Advice;
        internal readonly string Source;

        internal DriveStatusResult(string heading, string detail, string advice, string source)
        {
            Heading = heading;
            Detail = detail;
            Advice = advice;
            Source = source;
        }
    }

    // Windows drive monitoring summary.
    internal static class DriveStatus
    {
        private const string Origin = "Windows WMI · MSFT_PhysicalDisk.HealthStatus";
        private const string Denied = "Windows denied access.";
        private const string Timeout = "The Windows check timed out.";
        private const string Missing = "Windows did not provide this check.";
        private const string Unavailable = "Windows could not finish the check.";
        private const string LimitedAdvice = "Check your backup. If files do not open or copy normally, ask a technician for help.";

        /// <summary>
        /// Receives a callback that must be called once per drive with its raw health value;
        /// Collect passes Counts.Observe here.
        /// </summary>
        internal delegate void Reader(Action<object> observe);

        internal static DriveStatusResult Read()
        {
            return Collect(Query);
        }

        /// <summary>
        /// Streams each physical disk's HealthStatus to observe rather than building a list, so
        /// counts gathered before a failure are kept.
        /// </summary>
        private static void Query(Action<object> observe)
        {
            // The stopwatch covers the whole enumeration, while the 2-second limit applies to each
            // WMI wait.
            var elapsed = Stopwatch.StartNew();
            var limit = TimeSpan.FromSeconds(2);
            var connection = new ConnectionOptions { Timeout = limit };
            var scope = new ManagementScope(@"root\Microsoft\Windows\Storage", connection);
            var query = new ObjectQuery("SELECT HealthStatus FROM MSFT_PhysicalDisk");
            var options = new EnumerationOptions
            {
                ReturnImmediately = true,
                Rewindable = false,
                Timeout = limit
            };
            using (var searcher = new ManagementObjectSearcher(scope, query, options))
            using (var results = searcher.Get())
            {
                foreach (ManagementObject drive in results)
                {
                    using (drive)
                    {
                        // Stops with TimeoutException once 6 seconds have passed in total, even if
                        // every single wait stayed within its limit.
                        if (elapsed.Elapsed.TotalSeconds >= 6) { throw new TimeoutException(); }
                        object status;
                        try { status = drive["HealthStatus"]; }
                        catch (ManagementException error)
                        {
                            // A missing HealthStatus property is recorded as null, which Observe
                            // counts as unknown; any other WMI error stops the scan.
                            if (error.ErrorCode != ManagementStatus.NotFound) { throw; }
                            status = null;
                        }
                        observe(status);
                    }
                }
            }
        }

        /// <summary>
        /// Turns a numeric error code into one of the fixed messages; any code it does not list is
        /// reported as Unavailable.
        /// </summary>
        private static string Reason(int status)
        {
            if (status == unchecked((int)0x80070005) || status == unchecked((int)0x80041003))
            {
                return Denied;
            }
            if (status == 0x00040004 || status == unchecked((int)0x80041069))
            {
                return Timeout;
            }
            if (status == unchecked((int)0x80041010) || status == unchecked((int)0x8004100E))
            {
                return Missing;
            }
            return Unavailable;
        }

        /// <summary>
        /// Turns any expected exception from read into a gap message; unexpected exceptions are not
        /// caught.
        /// </summary>
        internal static DriveStatusResult Collect(Reader read)
        {
            var count = new Counts();
            string gap = null;
            try { read(count.Observe); }
            catch (System.UnauthorizedAccessException) { gap = Denied; }
            catch (System.Security.SecurityException) { gap = Denied; }
            catch (System.TimeoutException) { gap = Timeout; }
            catch (System.Management.ManagementException error) { gap = Reason((int)error.ErrorCode); }
            catch (System.Runtime.InteropServices.COMException error) { gap = Reason(error.ErrorCode); }
            catch (System.NotSupportedException) { gap = Missing; }
            catch (System.IO.InvalidDataException) { gap = "Too many drive entries to review."; }
            catch (System.IO.IOException) { gap = Unavailable; }
            // Counts taken before the exception are kept, so Assess can report partial results
            // together with the gap.
            return count.Assess(gap);
        }

        /// <summary>
        /// Tally filled through Observe and read once by Assess.
        /// </summary>
        private sealed class Counts
        {
            private int total;
            private int healthy;
            private int warning;
            private int unhealthy;
            private int unknown;

            internal void Observe(object value)
            {
                // The 257th drive throws InvalidDataException, which Collect reports as too many
                // entries; the first 256 stay counted.
                if (total >= 256) { throw new System.IO.InvalidDataException(); }
                total += 1;
                // Accepts ushort or int; null and any other type become -1 and count as unknown.
                int status = value is ushort ? (ushort)value : value is int ? (int)value : -1;
                switch (status)
                {
                    case 0: healthy += 1; break;
                    case 1: warning += 1; break;
                    case 2: unhealthy += 1; break;
                    default: unknown += 1; break;
                }
            }

            internal DriveStatusResult Assess(string gap)
            {
                // With no drives counted, the gap message is shown if there is one; otherwise the
                // text says no entries came back.
                if (total == 0)
                {
                    return new DriveStatusResult(
                        "Drive status unavailable",
                        gap ?? "Windows returned no drive entries. This does not mean your PC has no drives.",
                        LimitedAdvice,
                        Origin);
                }
                var parts = new List<string>();
                if (healthy > 0) { parts.Add(healthy + " healthy"); }
                if (warning > 0) { parts.Add(warning + (warning == 1 ? " warning" : " warnings")); }
                if (unhealthy > 0) { parts.Add(unhealthy + " unhealthy"); }
                if (unknown > 0) { parts.Add(unknown + " unknown"); }
                // Example: one healthy and one warning drive, with no gap, gives "2 physical
                // drives reported. 1 healthy, 1 warning. ".
                var summary = (gap == null ? "" : "Partial results. " + gap + " ") +
                    total + (total == 1 ? " physical drive reported. " : " physical drives reported. ") +
                    string.Join(", ", parts) + ". ";
                // Warnings and unhealthy drives take priority over missing data, and unhealthy
                // sets the stronger heading.
                if (warning + unhealthy > 0)
                {
                    return new DriveStatusResult(
                        unhealthy > 0 ? "Windows flagged a drive as unhealthy" : "Windows reported a drive warning",
                        summary + "This check cannot tell which drive letter is affected.",
                        "Check your backup first. If files are readable, back up important data to a different device. Ask a technician to identify the drive before any repair.",
                        Origin);
                }
                // Reaching this point means there are no warnings; unknown values or a gap still
                // keep the result from counting as clean.
                if (unknown > 0 || gap != null)
                {
                    return new DriveStatusResult("Drive status is incomplete", summary + "Some drive information is missing.", LimitedAdvice, Origin);
                }
                return new DriveStatusResult(
                    "No drive warnings reported",
                    summary + "Windows may not list every drive. This cannot predict a failure.",
                    "Keep regular backups. If you see errors opening or copying files, ask a technician to check the drive.",
                    Origin);
            }
        }
    }
}
