/*
 * Records the differences between two database snapshots as audit records appended to the history
 * of the snapshot passed as after, so that snapshot is the one that keeps them. Projects and
 * entries are matched by id. Added, changed and removed entries are found by comparing their
 * rendered text, and the project's own fields are compared the same way. A project that is new is
 * logged once as a whole; its entries are not logged one by one.
 */
using System;
using System.Linq;

namespace GarteFen
{
    public class AttachmentData { public string id = Guid.NewGuid().ToString("N"), name = "", content = "", sha256 = ""; }
    public class AuditRecord { public string id = Guid.NewGuid().ToString("N"), utc = DateTime.UtcNow.ToString("o"), projectId = "", projectName = "", action = "", before = "", after = ""; }
    public class AutoBackupSettings { public bool onClose = true, periodic = false, email = false, encrypt = false; public int minutes = 60, emailHours = 24; public string nextLocalUtc = "", nextEmailUtc = "", lastError = ""; }

    public static class Audit
    {
        /// <summary>
        /// Shares are stored in hundredths of a percent, so 1250 becomes 12.5 and prints as "12.5
        /// %". A null openingShare falls back to share. Note panels add their text; other panels
        /// show only their title. Entries are left out because Capture audits them separately.
        /// </summary>
        private static string ProjectText(Project p)
        {
            return p.name + "\r\nNadpis: " + p.title + "\r\nÚčastníci: " + p.creditor + " / " + p.debtor + "\r\nVýchozí podíl druhého účastníka: " + ((decimal)p.share / 100).ToString("0.##") + " %\r\nPodíl v počátečních součtech: " + ((decimal)(p.openingShare ?? p.share) / 100).ToString("0.##") + " %\r\nPůjčeno / příjmy: " + Logic.CashExact(p.currency, p.open.loan) + "\r\nSplaceno: " + Logic.CashExact(p.currency, p.open.paid) + "\r\nVýdaje prvního: " + Logic.CashExact(p.currency, p.open.a) + "\r\nVýdaje druhého: " + Logic.CashExact(p.currency, p.open.b) + "\r\nZamknuto: " + (p.locked ? "Ano" : "Ne") + "\r\nPoznámka: " + p.note + "\r\nPanely: " + string.Join("; ", p.panels.Select(c => c.title + (c.kind == "note" ? ": " + c.text : "")));
        }
        /// <summary>
        /// Any code not matched above, including an unknown one, gets the final label.
        /// </summary>
        private static string Kind(string k) { return k == "loan" ? "Půjčka / příjem" : k == "paid" ? "Splátka" : k == "reverse" ? "Platba opačným směrem" : k == "a" ? "Výdaj prvního účastníka" : k == "b" ? "Výdaj druhého účastníka" : k == "refundA" ? "Vratka prvnímu účastníkovi" : "Vratka druhému účastníkovi"; }
        private static string EntryText(Entry e, string currency)
        {
            // A null entry renders as an empty string. A missing share prints as 5000 / 100, which
            // is "50 %". Each attachment shows its name and the first eight characters of its
            // hash, so a hash change counts as an edit.
            return e == null ? "" : e.date + " | " + Kind(e.kind) + " | " + Logic.CashExact(currency, e.amount) + " | " + e.description + "\r\nKategorie: " + e.category + "\r\nPodíl: " + ((decimal)(e.share ?? 5000) / 100).ToString("0.##") + " %" + (e.personal ? " | osobní výdaj" : "") + "\r\nPoznámka: " + e.note + "\r\nPřílohy: " + string.Join(", ", e.attachments.Select(a => a.name + " [" + a.sha256.Substring(0, 8) + "]"));
        }
        private static void Add(Database db, Project p, string action, string before, string after)
        {
            // The record's id and UTC timestamp come from the AuditRecord field initializers.
            db.history.Add(new AuditRecord { projectId = p.id, projectName = p.name, action = action, before = before, after = after });
        }
        public static void Capture(Database before, Database after, string reason)
        {
            foreach (Project p in after.projects) {
                Project old = before.projects.FirstOrDefault(x => x.id == p.id);
                // The continue skips the entry and field comparison, so a new project's entries
                // get no records of their own.
                if (old == null) { Add(after, p, "Nový projekt", "", p.name); continue; }
                foreach (Entry e in p.items) {
                    Entry o = old.items.FirstOrDefault(x => x.id == e.id);
                    // Only rendered fields count. A change to the project's currency alters every
                    // entry's text, so each entry is then logged as edited.
                    if (o == null) Add(after, p, "Přidaná položka", "", EntryText(e, p.currency));
                    else if (EntryText(o, old.currency) != EntryText(e, p.currency)) Add(after, p, "Upravená položka", EntryText(o, old.currency), EntryText(e, p.currency));
                }
                foreach (Entry e in old.items.Where(x => !p.items.Any(n => n.id == x.id))) Add(after, p, "Smazaná položka", EntryText(e, p.currency), "");
                string beforeText = ProjectText(old), afterText = ProjectText(p);
                // Field-level project changes are filed under the caller's reason instead of a
                // fixed label.
                if (beforeText != afterText) Add(after, p, reason, beforeText, afterText);
            }
            // Removed projects are still logged into after's history, using the id and name from
            // the before snapshot.
            foreach (Project removed in before.projects.Where(x => !after.projects.Any(n => n.id == x.id))) Add(after, removed, "Smazaný projekt", removed.name, "");
        }
    }
}
