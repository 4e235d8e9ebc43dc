/*
 * Formats amount text in a Windows Forms text box and defines the plain data classes for a desktop
 * database, its projects, entries, backup envelope and encrypted envelope. AmountFormatting groups
 * the whole part of a number in threes with spaces. It records the caret as a count of non-space
 * characters before reformatting and maps that count back afterwards, so the caret stays beside
 * the same digit. The data classes hold only public fields with defaults and have no behaviour
 * except Project.Create.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace GarteFen
{
    public static class AmountFormatting
    {
        /// <summary>
        /// Regular, no-break and narrow no-break spaces all count as group separators, so text
        /// pasted with any of them still counts and re-positions correctly.
        /// </summary>
        static bool Space(char c)
        {
            return c == ' ' || c == '\u00A0' || c == '\u202F';
        }

        /// <summary>
        /// Removes all three kinds of space and then checks the result. Anything but digits with at
        /// most one comma or dot followed by up to two digits comes back unchanged. The decimal
        /// mark is always rewritten as a comma. Null becomes an empty string. Example: "1234567.5"
        /// gives whole "1234567" and part ",5", so the result is "1 234 567,5".
        /// </summary>
        public static string Format(string text)
        {
            string raw = (text ?? "").Replace(" ", "").Replace("\u00A0", "").Replace("\u202F", "");
            if (!System.Text.RegularExpressions.Regex.IsMatch(raw, @"^\d*([,.]\d{0,2})?$")) return text;
            int at = raw.IndexOfAny(new[] { ',', '.' });
            string whole = at < 0 ? raw : raw.Substring(0, at);
            string part = at < 0 ? "" : "," + raw.Substring(at + 1);
            var result = new System.Text.StringBuilder();
            for (int i = 0; i < whole.Length; i++)
            {
                // A space goes before index i when the digits left from i form a multiple of
                // three. For length 7 that happens at i=1 and i=4.
                if (i > 0 && (whole.Length - i) % 3 == 0) result.Append(' ');
                result.Append(whole[i]);
            }
            return result + part;
        }

        /// <summary>
        /// Counts the non-space characters before a text index. The index is clamped to the text
        /// length.
        /// </summary>
        static int Count(string text, int position)
        {
            int count = 0;
            for (int i = 0; i < Math.Min(position, text.Length); i++) if (!Space(text[i])) count++;
            return count;
        }

        /// <summary>
        /// Reverses Count: returns the index just after the count-th non-space character, or the
        /// text length if there are fewer.
        /// </summary>
        static int Position(string text, int count)
        {
            if (count == 0) return 0;
            int seen = 0;
            for (int i = 0; i < text.Length; i++) if (!Space(text[i]) && ++seen == count) return i + 1;
            return text.Length;
        }

        public static void Attach(TextBox box)
        {
            // Setting box.Text raises TextChanged again. Without this flag, format would run on
            // its own output.
            bool updating = false;
            Action format = () =>
            {
                if (updating) return;
                string original = box.Text;
                string formatted = Format(original);
                if (original == formatted) return;
                // Storing the selection as digit counts survives spaces moving. Example: "12345"
                // with the caret at 4 gives a count of 4, and in "12 345" Position puts the caret
                // at 5, after "12 34".
                int digits = Count(original, box.SelectionStart);
                int endDigits = Count(original, box.SelectionStart + box.SelectionLength);
                updating = true;
                try
                {
                    box.Text = formatted;
                    int start = Position(formatted, digits);
                    int end = Position(formatted, endDigits);
                    box.Select(start, end - start);
                }
                finally { updating = false; }
            };
            box.TextChanged += (_, __) => format();
            // With no selection, Backspace or Delete next to a separator first moves the caret
            // past it. The key then removes a digit instead of a space that Format would put back
            // at once.
            box.KeyDown += (_, e) =>
            {
                if (box.SelectionLength != 0) return;
                if (e.KeyCode == Keys.Back && box.SelectionStart > 0 && Space(box.Text[box.SelectionStart - 1])) box.SelectionStart--;
                else if (e.KeyCode == Keys.Delete && box.SelectionStart < box.Text.Length && Space(box.Text[box.SelectionStart])) box.SelectionStart++;
            };
            // Formats any text already in the box when the handlers are attached.
            format();
        }
    }
    public class Entry
    {
        /// <summary>
        /// The id and date are filled at construction, so each new Entry gets a fresh id and
        /// today's date.
        /// </summary>
        public string id = Guid.NewGuid().ToString("N");
        public string date = DateTime.Today.ToString("yyyy-MM-dd");
        public string kind = "paid";
        public string description = "";
        public string category = "";
        public long amount;
        public int? share;
        public bool personal;
        public string note = "";
        public string paymentName = "";
        public List<AttachmentData> attachments = new List<AttachmentData>();
    }
    public class PanelData
    {
        public string id = Guid.NewGuid().ToString("N");
        public string kind = "paid";
        public string title = "Splátky";
        public long defaultAmount;
        public string text = "";
    }
    public class Opening
    {
        public long loan;
        public long paid;
        public long a;
        public long b;
    }
    public class Project
    {
        public string id = Guid.NewGuid().ToString("N");
        public string name = "Nový projekt";
        public string creditor = "Adam";
        public string debtor = "Boris";
        public string currency = "CZK";
        public string title = "Aktuální dluh";
        public string note = "";
        public string mode = "loan";
        public string startDate = "";
        public int share = 5000;
        public Opening open = new Opening();
        public List<string> categories = new List<string>();
        public List<Entry> items = new List<Entry>();
        public List<PanelData> panels = new List<PanelData>();
        public JobsWorkspace jobs;
        public bool vault;
        public int? mechanics;
        public long budgetOpening;
        public bool separateExpenses;
        public bool? simpleLoan;
        public bool sharedExpensesChosen;
        public int pinOrder;
        public int? openingShare;
        public bool locked;
        public bool pinned;
        public bool configured;
        /// <summary>
        /// Creates a project with three panels of kinds "paid", "a" and "b", replacing the empty
        /// default list.
        /// </summary>
        public static Project Create(string name)
        {
            return new Project
            {
                name = name,
                panels = { new PanelData { kind = "paid", title = "Splátky" }, new PanelData { kind = "a", title = "Adam zaplatil" }, new PanelData { kind = "b", title = "Boris zaplatil" } }
            };
        }
    }
    public class MailSettings
    {
        public string host = "";
        public int port = 587;
        public string user = "";
        public string from = "";
        public string lastBackup = "";
        public string lastSent = "";
        public string master = "";
    }
    public class Database
    {
        public int version = 5;
        public string profileName = "Boris";
        public List<Project> projects = new List<Project>();
        public string selected = "";
        public MailSettings mail = new MailSettings();
        public AutoBackupSettings auto = new AutoBackupSettings();
        public List<AuditRecord> history = new List<AuditRecord>();
        public BillingSettings billing = new BillingSettings();
        public JobsWorkspace jobs = new JobsWorkspace();
        public string ownerSubject = "";
        public Dictionary<string, string> encryptedVaults;
    }
    public class Envelope
    {
        public string format = "GarteFenBackup";
        /// <summary>
        /// Stamped in round-trip ("o") UTC format when the envelope is constructed.
        /// </summary>
        public string createdUtc = DateTime.UtcNow.ToString("o");
        public int version = 1;
        public Database data;
    }

    /// <summary>
    /// Only format, version and iterations have defaults. Salt, iv, ciphertext and mac stay null
    /// until assigned.
    /// </summary>
    public class CipherEnvelope
    {
        public string format = "GarteFenEncrypted";
        public int version = 1;
        public int iterations = 210000;
        public string salt;
        public string iv;
        public string ciphertext;
        public string mac;
    }
}
