using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;
using static Ui;

// The installer (Setup/, class Setup) is internal; its members are reached by reflection.
public class SetupTests
{
    static readonly Type Setup = Assembly.Load("Setup").GetType("Setup", true);
    static string Folder() => MadeFolder("rozpocitano-setup-");
    static void Call(string name, string path)
    {
        try { Setup.GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { path }); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }
    static void Link(string target, string link)
    {
        using (var ln = Process.Start(new ProcessStartInfo("ln", "-s \"" + target + "\" \"" + link + "\"") { UseShellExecute = false }))
        { ln.WaitForExit(); Assert.Equal(0, ln.ExitCode); }
    }

    // Install: the payload written out is the built app exe byte for byte, both into an empty folder
    // and over an older copy, and the ".new" side file is gone afterwards.
    [Fact]
    public void InstallPayloadWritesTheAppExeAndReplacesAnOldOne()
    {
        byte[] app = File.ReadAllBytes(typeof(GarteFen.Logic).Assembly.Location);
        string target = Path.Combine(Folder(), "Rozpocitano.exe");
        Call("InstallPayload", target);
        Assert.Equal(app, File.ReadAllBytes(target));
        File.WriteAllText(target, "stará verze");
        Call("InstallPayload", target);
        Assert.Equal(app, File.ReadAllBytes(target));
        Assert.False(File.Exists(target + ".new"));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(target)));
    }

    // A swap that fails (a folder sits where the exe goes) still removes the side file.
    [Fact]
    public void InstallPayloadFailureLeavesNoSideFile()
    {
        string target = Path.Combine(Folder(), "Rozpocitano.exe");
        Directory.CreateDirectory(target);
        Assert.ThrowsAny<IOException>(() => Call("InstallPayload", target));
        Assert.False(File.Exists(target + ".new"));
    }

    // Uninstall with "delete data": a linked folder anywhere in Data (or Data itself being a link)
    // refuses; a plain tree, even with a link to a file, passes.
    [Fact]
    public void CheckDataTreeRefusesLinkedFolders()
    {
        string outside = Folder(), data = Path.Combine(Folder(), "Data");
        File.WriteAllText(Path.Combine(outside, "cizí.txt"), "nemazat");
        Directory.CreateDirectory(Path.Combine(data, "Zalohy", "2026"));
        Link(Path.Combine(outside, "cizí.txt"), Path.Combine(data, "Zalohy", "soubor"));
        Call("CheckDataTree", data);

        Link(outside, Path.Combine(data, "Zalohy", "2026", "odkaz"));
        var error = Assert.Throws<IOException>(() => Call("CheckDataTree", data));
        Assert.Contains("odkaz", error.Message);

        string linkedRoot = Path.Combine(Folder(), "Data");
        Link(outside, linkedRoot);
        Assert.Throws<IOException>(() => Call("CheckDataTree", linkedRoot));
        Assert.True(File.Exists(Path.Combine(outside, "cizí.txt")));
    }
}
