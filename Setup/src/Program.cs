/*
 * Installs or uninstalls a per-user copy of an application, and a single "/uninstall" argument
 * chooses which. Install creates a folder under local application data and writes the embedded
 * executable through a staging file. It also copies this program in as the uninstaller, adds
 * desktop and Start menu shortcuts, and writes an Uninstall registry entry that reruns that copy
 * with "/uninstall". Uninstall can delete the Data subfolder after checking it for reparse points,
 * then removes the app, shortcuts and registry key. Any exception is shown in a message box and
 * gives exit code 1.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

/* Small per-user installer and uninstaller. */
static class Setup
{
  const string Name = "Rozpočítáno";
  const string Version = "3.7.14";
  const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Rozpocitano";
  static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Rozpocitano");
  static readonly string Desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Rozpočítáno.lnk");
  static readonly string StartMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Rozpočítáno.lnk");
  static readonly string App = Path.Combine(Folder, "Rozpocitano.exe");
  static readonly string Uninstaller = Path.Combine(Folder, "Odinstalovat.exe");

  [STAThread]
  static int Main(string[] args)
  {
    Application.EnableVisualStyles();
    // Install runs unless there is exactly one argument and it equals "/uninstall", so no
    // arguments or extra arguments both mean install.
    bool uninstall = args.Length == 1 && args[0] == "/uninstall";
    string prompt = uninstall ?
      "Odinstalovat Rozpočítáno? V dalším kroku zvolíš, co se má stát s daty." :
      "Nainstalovat Rozpočítáno? Vytvoří se zástupce na ploše a v nabídce Start.";
    // Cancelling or closing the first dialog exits with 0 and changes nothing.
    if (MessageBox.Show(prompt, Name, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
      return 0;
    try {
      if (uninstall) {
        string data = Path.Combine(Folder, "Data");
        bool deleteData = false;
        // With no Data folder, deleteData stays false and the keep-or-delete question is skipped.
        if (Directory.Exists(data)) {
          DialogResult answer = MessageBox.Show("Chceš ponechat projekty, nastavení a místní zálohy?\r\n\r\nAno – ponechat data\r\nNe – trvale smazat data\r\nStorno – zrušit odinstalaci", Name, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
          if (answer == DialogResult.Cancel) return 0;
          deleteData = answer == DialogResult.No;
          // The check runs before any deletion, so a reparse point reaches the catch with nothing
          // removed yet.
          if (deleteData) CheckDataTree(data);
        }
        File.Delete(App);
        if (deleteData) Directory.Delete(data, true);
        File.Delete(Desktop); File.Delete(StartMenu);
        // Passing false means a missing key is not treated as an error.
        Registry.CurrentUser.DeleteSubKeyTree(RegistryPath, false);
      } else {
        Directory.CreateDirectory(Folder);
        InstallPayload(App);
        // This copy of the running setup is what UninstallString later starts with "/uninstall".
        File.Copy(Assembly.GetExecutingAssembly().Location, Uninstaller, true);
        Shortcut(Desktop, App); Shortcut(StartMenu, App);
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath)) {
          key.SetValue("DisplayName", Name);
          key.SetValue("DisplayVersion", Version);
          key.SetValue("DisplayIcon", App);
          key.SetValue("InstallLocation", Folder);
          key.SetValue("UninstallString", "\"" + Uninstaller + "\" /uninstall");
          // SetValue with an int stores a DWORD, and 1 tells Windows to hide the modify and repair
          // options.
          key.SetValue("NoModify", 1);
          key.SetValue("NoRepair", 1);
        }
      }
      MessageBox.Show(uninstall ? "Rozpočítáno bylo odinstalováno." : "Rozpočítáno je nainstalované. Spustíš ho ikonou na ploše.", Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
      return 0;
    } catch (Exception error) {
      MessageBox.Show("Operaci se nepodařilo dokončit. Pokud aplikace běží, zavři ji a zkus to znovu.\r\n\r\n" + error.Message, Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
      return 1;
    }
  }
  /* Refuse to delete a data tree that contains directory reparse points. */
  static void CheckDataTree(string path)
  {
    // The root is checked as well as every subfolder, depth first. If Data\Projects is a junction,
    // the exception fires before its contents are listed, so the recursion never follows it.
    FileAttributes attrs = File.GetAttributes(path);
    if ((attrs & FileAttributes.ReparsePoint) != 0)
      throw new IOException("Složka dat obsahuje odkaz. Smaž ji ručně, pokud ji už nepotřebuješ.");
    foreach (string child in Directory.GetDirectories(path))
      CheckDataTree(child);
  }
  internal static void InstallPayload(string target)
  {
    // Staging next to the target, for example Rozpocitano.exe.new, keeps Replace and Move on the
    // same volume.
    string staging = target + ".new";
    try {
      using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("App.exe"))
      using (FileStream output = File.Create(staging))
        input.CopyTo(output);
      // Replace an existing executable, otherwise move the new one into place.
      if (File.Exists(target)) File.Replace(staging, target, null);
      else File.Move(staging, target);
    } finally {
      // This removes a partial staging file if the copy or swap failed. After success the file has
      // already been moved away.
      if (File.Exists(staging)) File.Delete(staging);
    }
  }
  internal static void Shortcut(string path, string target)
  {
    Directory.CreateDirectory(Path.GetDirectoryName(path));
    // Passing true throws when the WScript.Shell ProgID is not registered. The dynamic variables
    // make the COM calls late-bound.
    dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
    dynamic link = shell.CreateShortcut(path);
    link.TargetPath = target;
    link.WorkingDirectory = Path.GetDirectoryName(target);
    // ",0" picks the first icon resource in the executable.
    link.IconLocation = target + ",0";
    link.Save();
  }
}
