using System;
using System.IO;
using System.Linq;
using GarteFen;
using Xunit;

// The program's own checks, as the first commit wrote them.
public class SelfChecks
{
    static string Report() { var dir = Path.Combine(Path.GetTempPath(), "rozpocitano-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir); return Path.Combine(dir, "report.txt"); }

    [Fact]
    public void SelfTestPasses() { var report = Report(); SelfTest.Run(report); Assert.Contains("PASS", File.ReadAllText(report)); }

    [Fact]
    public void ExtendedTestsPass() { var report = Report(); ExtendedTests.Run(report); Assert.Contains("PASS", File.ReadAllText(report)); }
}
