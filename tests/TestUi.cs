using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using GarteFen;
using Xunit;

// Helpers the test files share (brought in with "using static Ui;"): walking the controls, reaching
// MainWindow's non-public members, temporary folders, seeded stores and answering the program's windows.
static class Ui
{
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    // The control and everything inside it.
    public static IEnumerable<Control> All(Control root) { yield return root; foreach (Control c in root.Controls) foreach (var d in All(c)) yield return d; }

    // A non-public MainWindow method, the overload the arguments fit; a failure stays wrapped in TargetInvocationException.
    public static object Call(MainWindow w, string name, params object[] args) =>
        typeof(MainWindow).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic).First(m => m.Name == name && m.GetParameters().Length == args.Length && m.GetParameters().Zip(args, (p, a) => a == null ? !p.ParameterType.IsValueType : p.ParameterType.IsInstanceOfType(a)).All(x => x)).Invoke(w, args);
    // A field of the object's own type, of any kind.
    public static T Get<T>(object target, string name) { return (T)target.GetType().GetField(name, Any).GetValue(target); }

    // A new folder name under the temp folder (not created).
    public static string Folder(string prefix = "rozpocitano-") => Path.Combine(Path.GetTempPath(), prefix + Guid.NewGuid().ToString("N"));
    // The same, created.
    public static string MadeFolder(string prefix = "rozpocitano-") { var f = Folder(prefix); Directory.CreateDirectory(f); return f; }
    // A store in a new folder holding the seed data, with change applied before it is validated and saved.
    public static Store Seeded(string owner = "", Action<Database> change = null)
    {
        var s = new Store(Folder(), owner, "Test");
        try { var d = Logic.Seed(); change?.Invoke(d); Logic.Validate(d); s.Save(d); return s; }
        catch { s.Dispose(); throw; }
    }

    // A secret saved as the program saves its passwords (DPAPI, current user).
    public static void Protect(string path, string secret) => File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), null, DataProtectionScope.CurrentUser));
    // The folder the SMTP stand-in (stubs/smtp.sh) keeps the messages in.
    public static string MailFolder => Environment.GetEnvironmentVariable("ROZPOCITANO_MAIL") ?? "/tmp/rozpocitano-mail";

    // OK on an EditDialog, as its button does: only when the validator lets it.
    public static void Ok(EditDialog d) { if (d.Validator == null || d.Validator()) { d.DialogResult = DialogResult.OK; d.Close(); } }

    // A step that clicks the window's button with this text.
    public static Func<Form, bool> Press(string text) => f => { var b = All(f).OfType<Button>().FirstOrDefault(x => x.Text.Replace("&", "") == text); b?.PerformClick(); return b != null; };
    // Mono's managed file dialog: the editable name box (several files as "a" "b") and the Open/Save button.
    public static Func<Form, bool> Pick(string path, Action<string> suggested = null) => f => {
        var name = All(f).OfType<ComboBox>().FirstOrDefault(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown);
        var go = All(f).OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == "Open" || b.Text.Replace("&", "") == "Save");
        if (name == null || go == null) return false; suggested?.Invoke(name.Text); name.Text = path; go.PerformClick(); return true; };

    // Answers the windows the program opens, in order: every interval ms each step gets the newest
    // visible window other than the main one and returns false when that window is not the one it waits
    // for (e.g. the progress window). Disposing checks that every step was used.
    public sealed class Answers : IDisposable { public Timer timer; public Queue<Func<Form, bool>> queue; public void Dispose() { timer.Dispose(); Assert.Empty(queue); } }
    public static Answers Answer(int interval, params Func<Form, bool>[] steps)
    {
        var queue = new Queue<Func<Form, bool>>(steps); Form last = null;
        var timer = new Timer { Interval = interval };
        timer.Tick += (s, e) => { var f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Visible && !(x is MainWindow)); if (f == null || f == last || queue.Count == 0 || !queue.Peek()(f)) return; last = f; queue.Dequeue(); };
        timer.Start(); return new Answers { timer = timer, queue = queue };
    }
}
