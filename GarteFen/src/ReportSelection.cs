/*
 * Groups opening and closing long values with a list of entries.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace GarteFen
{
    public class ReportSelection { public long opening, closing; public List<Entry> entries; }
}
