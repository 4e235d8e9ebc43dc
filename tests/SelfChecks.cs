using System.IO;
using System.Linq;
using GarteFen;
using Xunit;
using static Ui;

// The program's own checks, as the first commit wrote them.
public class SelfChecks
{
    static string Report() => Path.Combine(MadeFolder(), "report.txt");

    [Fact]
    public void SelfTestPasses() { var report = Report(); SelfTest.Run(report); Assert.Contains("PASS", File.ReadAllText(report)); }

    [Fact]
    public void ExtendedTestsPass() { var report = Report(); ExtendedTests.Run(report); Assert.Contains("PASS", File.ReadAllText(report)); }
}
