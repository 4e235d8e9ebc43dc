/*
 * Checks that a new MainWindow on a seeded store lists the selected project's name and the
 * autosave notice among its control texts, without being shown.
 */
using System.Linq;
using GarteFen;
using Xunit;
using static Ui;

public class MainWindowTests
{
    [Fact]
    public void OpensOnTheOverviewOfTheSelectedProject()
    {
        using (var store = Seeded())
        {
            using (var window = new MainWindow(store))
            {
                var texts = All(window).Select(c => c.Text).ToList();
                Assert.Contains(store.Db.projects[0].name, texts);
                Assert.Contains("Všechny změny se automaticky ukládají", texts);
            }
        }
    }
}
