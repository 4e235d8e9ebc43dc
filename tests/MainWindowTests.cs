using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GarteFen;
using Xunit;

public class MainWindowTests
{
    static IEnumerable<Control> All(Control root) { yield return root; foreach (Control c in root.Controls) foreach (var d in All(c)) yield return d; }

    [Fact]
    public void OpensOnTheOverviewOfTheSelectedProject()
    {
        using (var store = new Store(Path.Combine(Path.GetTempPath(), "rozpocitano-" + Guid.NewGuid().ToString("N")), "", "Test"))
        {
            var seeded = Logic.Seed(); Logic.Validate(seeded); store.Save(seeded);
            using (var window = new MainWindow(store))
            {
                var texts = All(window).Select(c => c.Text).ToList();
                Assert.Contains(store.Db.projects[0].name, texts);
                Assert.Contains("Všechny změny se automaticky ukládají", texts);
            }
        }
    }
}
