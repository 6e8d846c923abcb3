/*
 * Tests for the built-in demo snapshot: which findings it supports when assessed, and that saving
 * it and reading it back keeps its "demo" origin.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace CrashCart.Tests
{
    public class DemoTests
    {
        [Fact]
        public void DemoIsAssessedWithTheFindingsItsRecordsSupport()
        {
            Snapshot demo = Core.Demo();
            Assessment result = Core.Assess(demo);
            Assert.Equal("demo", demo.origin);
            // Title order is part of the result. The second title is the one whose interpretation
            // is checked below.
            Assert.Equal(new[] { "Display recovery recorded", "Unclean shutdown recorded", "App hang (1002)" }, result.findings.Select(f => f.title));
            Assert.Equal(14, result.coverage.Count);
            // All 14 demo sources are ok or empty, and no detail reports omitted invalid fields.
            Assert.All(result.coverage, c => Assert.Contains(c.status, new[] { "ok", "empty" }));
            Assert.DoesNotContain("Invalid", string.Join(" ", result.coverage.Select(c => c.detail)));
            Assert.Contains("bugcheck code of zero", result.findings[1].interpretation);
        }

        [Fact]
        public void SavedDemoReadsBackAsDemo()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".json");
            try
            {
                Core.SaveSnapshot(path, Core.Demo());
                Snapshot read = Core.ReadSnapshot(path);
                Assert.Equal("demo", read.origin);
                // Four events across all checks survive the save and the read.
                Assert.Equal(4, read.checks.Sum(c => c.events.Count));
                // A copy without an origin is still recognised as the built-in example.
                File.WriteAllText(path, File.ReadAllText(path).Replace("\"origin\":\"demo\",", ""));
                Assert.Equal("demo", Core.ReadSnapshot(path).origin);
            }
            finally { File.Delete(path); }
        }
    }
}
