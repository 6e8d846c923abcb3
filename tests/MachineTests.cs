/*
 * Exercises the machine readings in two ways: end to end, through a WMI data file that the
 * CRASHCART_WMI_FILE environment variable names, and directly, through Collect overloads whose
 * delegates replace each query. String builders nest Property, Instance, Class and Namespace
 * elements, and Wmi writes the file and sets the variable before a read. Dispose clears the
 * variable and deletes the file after each test.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CrashCart.Tests
{
    public class MachineTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own random path.
        /// </summary>
        readonly string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xml");

        public void Dispose()
        {
            // The variable is process-wide, so it is cleared after every test; File.Delete does
            // not throw for a file that was never written.
            Environment.SetEnvironmentVariable("CRASHCART_WMI_FILE", null);
            File.Delete(file);
        }

        /// <summary>
        /// Values are concatenated through ToString without escaping, so test data must avoid
        /// markup characters.
        /// </summary>
        static string Instance(params string[] properties) { return "<Instance>" + string.Concat(properties) + "</Instance>"; }
        static string Property(string name, string type, object value) { return "<Property Name='" + name + "' Type='" + type + "'>" + value + "</Property>"; }

        /// <summary>
        /// Writes the WMI data file that the stand-in answers from, with the classes of each namespace.
        /// </summary>
        void Wmi(string cimv2, string wmi = "", string storage = "")
        {
            // All three namespace elements are written every time, left empty when no classes are
            // given.
            File.WriteAllText(file, "<Wmi><Namespace Name='root\\cimv2'>" + cimv2 + "</Namespace><Namespace Name='root\\wmi'>" + wmi
                + "</Namespace><Namespace Name='root\\Microsoft\\Windows\\Storage'>" + storage + "</Namespace></Wmi>");
            Environment.SetEnvironmentVariable("CRASHCART_WMI_FILE", file);
        }

        static string Class(string name, params string[] instances) { return "<Class Name='" + name + "'>" + string.Concat(instances) + "</Class>"; }

        static readonly string System = Class("Win32_ComputerSystem", Instance(Property("Manufacturer", "string", "  Contoso   Ltd "), Property("Model", "string", "Workstation 5")));
        static readonly string Processors = Class("Win32_Processor", Instance(Property("Name", "string", "Example CPU")), Instance(Property("Name", "string", "Example CPU")));
        /// <summary>
        /// 8589934592 bytes is 8 GiB and 1073741824 bytes is 1 GiB, totalling the 9 GiB asserted
        /// below.
        /// </summary>
        static readonly string Modules = Class("Win32_PhysicalMemory", Instance(Property("Capacity", "uint64", 8589934592)), Instance(Property("Capacity", "uint64", 1073741824)));

        [Fact]
        public void ReadThisPcShowsEveryReading()
        {
            // A design of 50,000 mWh and a full charge of 42,000 mWh give 42000 / 50000 = 84%, and
            // both disks report HealthStatus 0, which counts as healthy.
            Wmi(System + Processors + Modules + Class("Win32_Battery", Instance(Property("DesignCapacity", "uint32", 50000), Property("FullChargeCapacity", "uint32", 42000))),
                storage: Class("MSFT_PhysicalDisk", Instance(Property("HealthStatus", "uint16", 0)), Instance(Property("HealthStatus", "uint16", 0))));
            using (var form = new Form())
            using (var machine = new TechnicianMachine())
            {
                form.Controls.Add(machine); form.Show();
                machine.RefreshReadings();
                Button refresh = (Button)machine.Controls.Find("machineRefresh", true)[0];
                // Readings complete after RefreshReadings returns, so the loop pumps messages
                // until the button label reverts, giving up after 300 × 20 ms, about six seconds.
                for (int i = 0; i < 300 && refresh.Text != "Refresh readings"; i++) { Application.DoEvents(); Thread.Sleep(20); }
                string text = machine.Controls.Find("machineReadings", true)[0].Text;
                Assert.Contains("Contoso Ltd  ·  Workstation 5", text);
                Assert.Contains("2 × Example CPU  ·  RAM 9 GiB", text);
                // Non-breaking spaces become ordinary ones, so the match holds whichever space the
                // text uses.
                Assert.Contains("about 84% of the original 50,000 mWh", text.Replace('\u00a0', ' '));
                Assert.Contains("No drive warnings reported", text);
                // The percentage is not set by the WMI file, so only the shape of the line is
                // checked.
                Assert.Matches(@"Physical memory   \d+% in use", text);
            }
        }

        [Fact]
        public void BatteryFallsBackToTheDriverReadingsWithAMatchingTag()
        {
            string design = Class("BatteryStaticData", Instance(Property("Active", "boolean", "true"), Property("Tag", "uint32", 1), Property("Capabilities", "uint32", 0x80000000u), Property("DesignedCapacity", "uint32", 50000)));
            // A full-charge capacity of zero makes this reading unusable, which forces the
            // root\wmi classes to be used.
            string battery = Class("Win32_Battery", Instance(Property("DesignCapacity", "uint32", 50000), Property("FullChargeCapacity", "uint32", 0)));
            string hardware = System + Processors + Modules + battery;
            // The tags match, so 49800 / 50000 = 99.6% reads as over 99%, and CapacityPercent
            // stays null.
            Wmi(hardware, design + Class("BatteryFullChargedCapacity", Instance(Property("Active", "boolean", "true"), Property("Tag", "uint32", 1), Property("FullChargedCapacity", "uint32", 49800))));
            DeviceFacts facts = DeviceFacts.Read(CancellationToken.None);
            Assert.Null(facts.CapacityPercent);
            Assert.Contains("over 99%", facts.BatteryDetail);
            Assert.Equal("Windows WMI • Win32_Battery, BatteryStaticData and BatteryFullChargedCapacity", facts.BatterySource);

            // Tag 2 no longer matches the static data's Tag 1.
            Wmi(hardware, design + Class("BatteryFullChargedCapacity", Instance(Property("Active", "boolean", "true"), Property("Tag", "uint32", 2), Property("FullChargedCapacity", "uint32", 42000))));
            Assert.StartsWith("The two readings could not be matched", DeviceFacts.Read(CancellationToken.None).BatteryDetail);

            Wmi(hardware, design);
            Assert.Equal("Windows data unavailable. The full-charge estimate could not be checked.", DeviceFacts.Read(CancellationToken.None).BatteryDetail);
        }

        [Fact]
        public void BatteryComparisonRefusesUnusableReadings()
        {
            // Only the Battery source gets a row, {design, full}; every other source returns none.
            Func<uint, uint, DeviceFacts> compare = (design, full) => DeviceFacts.Collect(CancellationToken.None, source =>
                source == DeviceFacts.Source.Battery ? new[] { new object[] { design, full } } : new object[0][]);
            Assert.Equal(84, compare(50000, 42000).CapacityPercent);
            Assert.Equal("The full-charge estimate exceeds the design rating. This can happen with a new battery or a changing estimate.", compare(50000, 50001).BatteryDetail);
            // 800 / 900 would be 88%, but a 900 mWh design rating lies outside the range that can
            // be compared.
            Assert.Equal("The reported capacity is outside the range this laptop check can compare.", compare(900, 800).BatteryDetail);
            // 100 / 50000 = 0.2%, which is under 1%, so no percentage is given.
            Assert.Null(compare(50000, 100).CapacityPercent);
            Assert.Contains("less than 1%", compare(50000, 100).BatteryDetail);
            // With no rows at all, the heading depends only on what the fifth argument returns.
            DeviceFacts desktop = DeviceFacts.Collect(CancellationToken.None, source => new object[0][], null, null, () => true);
            Assert.Equal("No system battery reported", desktop.BatteryHeading);
            Assert.Equal("No battery listed by Windows", DeviceFacts.Collect(CancellationToken.None, source => new object[0][], null, null, () => false).BatteryHeading);
        }

        [Fact]
        public void HardwareLabelsAndRamTotalsRejectUnusableValues()
        {
            Func<object[][], object[][], object[][], DeviceFacts> collect = (system, cpus, modules) => DeviceFacts.Collect(CancellationToken.None, source =>
                source == DeviceFacts.Source.SystemInfo ? system : source == DeviceFacts.Source.Processors ? cpus : source == DeviceFacts.Source.Modules ? modules : new object[0][]);
            // Firmware placeholder text reads as Unavailable, two different CPU names give a count
            // instead of a name, and 1536 MiB is 1.5 GiB.
            DeviceFacts placeholders = collect(new[] { new object[] { "To be filled by O.E.M.", "System Product Name" } }, new[] { new object[] { "A" }, new object[] { "B" } }, new[] { new object[] { 1536UL << 20 } });
            Assert.Equal("Unavailable", placeholders.Manufacturer);
            Assert.Equal("Unavailable", placeholders.Model);
            Assert.Equal("2 processors with different models", placeholders.Processor);
            Assert.Equal((1.5).ToString("0.##") + " GiB", placeholders.Memory);
            Assert.StartsWith("Some details were missing", placeholders.HardwareNote);
            // A total one byte over 512 MiB is rejected rather than rounded.
            Assert.Equal("Unavailable", collect(new object[0][], new object[0][], new[] { new object[] { (512UL << 20) + 1 } }).Memory);

            // Every query throws, so the third and fourth arguments supply the names and a 4 GiB
            // total, and each fallback used is appended to the source text.
            DeviceFacts fallback = DeviceFacts.Collect(CancellationToken.None, source => { throw new UnauthorizedAccessException(); },
                () => new object[] { "Fabrikam", "Laptop 3", "Fallback CPU" }, () => 4UL << 30);
            Assert.Equal("Fabrikam", fallback.Manufacturer);
            Assert.Equal("Fallback CPU", fallback.Processor);
            Assert.Equal("4 GiB usable", fallback.Memory);
            Assert.Equal("Windows WMI • Win32_ComputerSystem, Win32_Processor and Win32_PhysicalMemory + BIOS registry + CPU registry + GlobalMemoryStatusEx", fallback.HardwareSource);
            Assert.StartsWith("Windows inventory is incomplete. Access denied. PC details come from firmware.", fallback.HardwareNote);
        }

        [Fact]
        public void DriveStatusCountsHealthAndReportsGaps()
        {
            // HealthStatus 0 is healthy, 2 is unhealthy, and the instance with no property is
            // unknown.
            Wmi("", storage: Class("MSFT_PhysicalDisk", Instance(Property("HealthStatus", "uint16", 0)), Instance(Property("HealthStatus", "uint16", 2)), Instance()));
            DriveStatusResult flagged = DriveStatus.Read();
            Assert.Equal("Windows flagged a drive as unhealthy", flagged.Heading);
            Assert.StartsWith("3 physical drives reported. 1 healthy, 1 unhealthy, 1 unknown. ", flagged.Detail);

            // The storage namespace is empty, so there are no drive instances to count.
            Wmi(System);
            Assert.Equal("Windows did not provide this check.", DriveStatus.Read().Detail);

            // One healthy drive is observed before the timeout, and it survives into the partial
            // result.
            DriveStatusResult partial = DriveStatus.Collect(observe => { observe((ushort)0); throw new TimeoutException(); });
            Assert.Equal("Drive status is incomplete", partial.Heading);
            Assert.StartsWith("Partial results. The Windows check timed out. 1 physical drive reported. 1 healthy. ", partial.Detail);
            // 257 observations go in, but only 256 are reported.
            Assert.StartsWith("Partial results. Too many drive entries to review. 256 physical drives reported.", DriveStatus.Collect(observe => { for (int i = 0; i < 257; i++) observe((ushort)0); }).Detail);
        }

        [Fact]
        public void MemoryAndSpaceReadingsFollowTheirThresholds()
        {
            // Memory takes total and available bytes: 15 / 16 = 93.75% in use, which shows as 93%
            // because the value is cut down rather than rounded.
            TechnicianMachine.Reading memory = TechnicianMachine.Memory(16UL << 30, 1UL << 30);
            Assert.Equal("93% in use", memory.Value);
            Assert.Equal("1 GiB available of 16 GiB usable. Compare after reducing the workload.", memory.Detail);
            // Available memory above the total, and a zero total, both give Unavailable.
            Assert.Equal("Unavailable", TechnicianMachine.Memory(4UL << 30, 5UL << 30).Value);
            Assert.Equal("Unavailable", TechnicianMachine.Memory(0, 0).Value);

            // Space takes total and free bytes; 40 of 500 GiB (8%) counts as low, while 100 of 500
            // GiB (20%) draws no warning.
            TechnicianMachine.Reading space = TechnicianMachine.Space(500L << 30, 40L << 30);
            Assert.Equal("40 GiB available of 500 GiB", space.Value);
            Assert.Equal("Low space. Review Storage in Windows Settings.", space.Detail);
            Assert.Equal("", TechnicianMachine.Space(500L << 30, 100L << 30).Detail);
            // Free space larger than the total is reported as inconsistent.
            Assert.Equal("Windows returned inconsistent space readings.", TechnicianMachine.Space(1L << 30, 2L << 30).Detail);
        }
    }
}
