/*
 * Holds the billing data model, a self-test, the program entry point and small state holders for
 * MainWindow's event handlers. Each state holder keeps the controls and values one handler needs,
 * such as the feature flags or the mechanics flags, so the handler can work on them after the
 * dialog that built it has returned. BillingAccount turns a Czech account or IBAN into one checked
 * IBAN form. BillingSettings and JobInvoice compare stored IBANs against that form. JobInvoice
 * numbers are eight digits: the issue year followed by a four-digit counter, which Next and
 * NextSequential derive from every invoice number already used or set aside.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace GarteFen {
    public partial class MainWindow : Form {
        private sealed partial class VaultWorkspace {
            /// <summary>
            /// Backs the category dialog: the selector's entry 0 means no category, so entry n maps
            /// to saved[n-1].
            /// </summary>
            internal sealed class CategoryEditState {
                public MainWindow.VaultWorkspace.CategoryDialog holder; public MainWindow.VaultWorkspace workspace; public MainWindow.VaultContext context; public VaultCategory[] saved; public VaultCategoryChoice choice; public TextBox label; public CheckBox pin; public Func<VaultCategory> current; public Action<string,bool> commit; public NiceButton removeCategory;
                public VaultCategory SelectedCategory() { return choice.SelectedIndex <= 0 ? null : saved[choice.SelectedIndex-1]; }
                /// <summary>
                /// The active entry's position is read before ChangeCategory and the entry is
                /// fetched again by that position afterwards. The filter box is rewritten only if
                /// it held the old name, compared ignoring case. The refresh, populate and action
                /// updates follow so every view shows the new name.
                /// </summary>
                public void Commit(string value,bool pinned) { VaultCategory old=current(); var index=workspace.active==null?-1:context.session.Entries.IndexOf(workspace.active); var wasSelected=old!=null && string.Equals(workspace.category.Text.Trim(),old.name,StringComparison.OrdinalIgnoreCase); context.session.ChangeCategory(old,value,pinned); if(index>=0)workspace.active=context.session.Entries[index]; if(wasSelected)workspace.category.Text=value; workspace.refreshCategories();workspace.refreshChips();workspace.populate();workspace.updateActions(); }
                /// <summary>
                /// The default button is No. The commit delegate gets an empty name and no pin only
                /// if the user agrees and the settings form is still open and visible, and
                /// releaseVault is set.
                /// </summary>
                public void ConfirmRemove() { if(MessageBox.Show(holder.settings,"Záznamy zůstanou v trezoru bez této kategorie. Odstranit kategorii?","Odstranit kategorii",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)==DialogResult.Yes && !holder.settings.IsDisposed && holder.settings.Visible && context.owner.releaseVault!=null){commit("",false);holder.settings.Close();} }
                public void OnChoiceChanged(object s,EventArgs e) { var current=this.current();label.Text=current==null?"":current.name;pin.Checked=current!=null&&current.pinned;removeCategory.Enabled=current!=null; }
                /// <summary>
                /// Blank or whitespace-only names raise ArgumentException before anything is
                /// committed; the stored name is trimmed.
                /// </summary>
                public bool Save() { if(string.IsNullOrWhiteSpace(label.Text))throw new ArgumentException("Zadej název kategorie.");commit(label.Text.Trim(),pin.Checked);return true; }
            }
        }
        private sealed class PageHeaderState {
            public Panel header; public Label heading; public Label sub; public MainWindow owner;
            /// <summary>
            /// Widths are clamped to at least 1 so a collapsed header never yields a zero or
            /// negative width.
            /// </summary>
            public void FitSubtitle(object s,EventArgs e){sub.Width=Math.Max(1,header.ClientSize.Width);}
            public void FitHeading(object s,EventArgs e){heading.Width=Math.Max(1,header.ClientSize.Width-heading.Left);}
        }
        private sealed class BackButtonState {
            public MainWindow.PageHeaderState page; public NiceButton back;
            /// <summary>
            /// The back button sits 125 px in from the header's right edge, and the heading stops
            /// 12 px before it. For example, a 600 px header puts the button at x 475, and a
            /// heading at left 20 gets width 443.
            /// </summary>
            public void Arrange(object s,EventArgs e){back.Location=new Point(Math.Max(0,page.header.ClientSize.Width-125),8);page.heading.Width=Math.Max(1,back.Left-page.heading.Left-12);}
        }
        private sealed class RowListState {
            public TableLayoutPanel rows; public MainWindow owner;
            /// <summary>
            /// Each call appends one fixed 94 px row and places the control, filled, in column 0 of
            /// that new row.
            /// </summary>
            public void Add(Control c){int r=rows.RowCount++;rows.RowStyles.Add(new RowStyle(SizeType.Absolute,94));c.Dock=DockStyle.Fill;rows.Controls.Add(c,0,r);}
        }
        private sealed class FeatureDialogState {
            public EditDialog dialog; public MainWindow owner;
            /// <summary>
            /// The heading is added after the body so that, under WinForms docking order, the Top
            /// heading takes its 30 px strip first and the Fill body gets the rest. Each card is
            /// 108 px high.
            /// </summary>
            public void AddCard(string title,string body){var p=new RoundPanel{Radius=12,Padding=new Padding(16)};var h=owner.L(title,12,MainWindow.Ink,true);h.Dock=DockStyle.Top;h.Height=30;var t=owner.L(body,10,MainWindow.Muted,false);t.Dock=DockStyle.Fill;p.Controls.Add(t);p.Controls.Add(h);dialog.AddExtra("",p,108);}
        }
        private sealed class FeatureHintState {
            public MainWindow.FeatureDialogState dialog; public int selected; public Label explanation; public Action describe;
            /// <summary>
            /// selected is a bit set: 8 budget, 1 loan, 2 shared expenses, 4 separate payments.
            /// Combination hints need both bits. For example, 11 (8+2+1) yields the three single
            /// lines, then the loan-plus-expenses line (11&amp;3==3) and the budget-plus-loan line
            /// (11&amp;9==9).
            /// </summary>
            public void Describe(){var lines=new List<string>();if((selected&8)!=0)lines.Add("Rozpočet → příjem, výdaj a vrácený výdaj.");if((selected&1)!=0)lines.Add("Půjčka → další půjčka zvýší dluh; splátka ho sníží.");if((selected&2)!=0)lines.Add("Společné výdaje → kdo platil a jak se rozdělí náklad.");if((selected&4)!=0)lines.Add("Samostatné platby → pojmenované karty s vlastním součtem.");if((selected&3)==3)lines.Add("Půjčka + výdaje → vyrovnání můžeš započítat do dluhu nebo sledovat zvlášť.");if((selected&9)==9)lines.Add("Rozpočet + půjčka → zůstatek rozpočtu a dluh se sledují odděleně.");explanation.Text=lines.Count==0?"Zapni alespoň jednu funkci.":string.Join("\r\n\r\n",lines);}
        }
        private sealed class FeatureToggleState {
            public MainWindow.FeatureHintState hint; public MainWindow.FeatureDialogState dialog; public int flag; public FeatureSwitch toggle;
            /// <summary>
            /// XOR flips only this switch's bit. The switch is then repainted and the hint text
            /// rebuilt through the describe delegate.
            /// </summary>
            public void Toggle(object sender,EventArgs args){hint.selected^=flag;toggle.IsOn=(hint.selected&flag)!=0;toggle.Invalidate();hint.describe();}
        }
        private sealed class MechanicsState {
            public int active; public MainWindow owner;
        }
        private sealed class MechanicsToggleState {
            public MainWindow.MechanicsState mechanics; public int flag;
            public void OnClick(object s,EventArgs e)=>mechanics.owner.Safe(()=>Toggle());
            /// <summary>
            /// Flips this flag in the active set and keeps the project's current separate-expenses
            /// setting.
            /// </summary>
            public void Toggle()=>mechanics.owner.ChangeMechanics(mechanics.active^flag,mechanics.owner.P.separateExpenses);
        }
        private sealed class SeparateExpensesState {
            public bool separate;
        }
        private sealed class SeparateChoiceState {
            public MainWindow.SeparateExpensesState choice; public MainWindow.MechanicsToggleState toggle; public MainWindow.MechanicsState mechanics; public bool selected;
            /// <summary>
            /// Clicking the option already selected does nothing; otherwise the active flags are
            /// kept and only the separate setting changes.
            /// </summary>
            public void OnClick(){if(!selected)mechanics.owner.Safe(()=>Apply());}
            public void Apply()=>mechanics.owner.ChangeMechanics(mechanics.active,choice.separate);
        }
        private sealed class RemovePanelState {
            public MainWindow.MechanicsToggleState toggle; public MainWindow.MechanicsState mechanics; public PanelData panel;
            /// <summary>
            /// Removal runs through owner.Change with a Database callback, dropping every panel
            /// whose id matches this panel's id.
            /// </summary>
            public void Confirm(){if(MessageBox.Show(mechanics.owner,"Odebrat kartu „"+panel.title+"“? Zapsané platby zůstanou v historii.","Odebrat kartu",MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes)mechanics.owner.Change(Remove,false);}
            public void Remove(Database d){mechanics.owner.Selected(d).panels.RemoveAll(p=>p.id==panel.id);}
            public bool Matches(PanelData p)=>p.id==panel.id;
        }
        private sealed class SetMechanicsState {
            public MainWindow owner; public int active; public bool separate;
            public void Apply(Database d){Logic.SetMechanics(owner.Selected(d),active,separate);}
        }
        private sealed class AdminNameFillState {
            public System.Windows.Forms.Timer fill;
            /// <summary>
            /// Polls until an EditDialog is open. The timer is stopped before filling so later
            /// ticks do nothing. The dialog's first TextBox gets the name, and the button labelled
            /// Uložit is clicked; First throws if either is absent.
            /// </summary>
            public void OnTick(object s,EventArgs e){var dialog=Application.OpenForms.OfType<EditDialog>().FirstOrDefault();if(dialog==null)return;fill.Stop();MainWindow.Descendants(dialog).OfType<TextBox>().First().Text="Radim správce";MainWindow.Descendants(dialog).OfType<NiceButton>().First(x=>x.Text=="Uložit").PerformClick();}
        }
    }

    public static class Program {
        /// <summary>
        /// Any exception from startup is shown as a warning and turns into exit code 1.
        /// </summary>
        [STAThread] public static int Main(string[] args) { try { return ProductionProgram.Run(); } catch(Exception error) { MessageBox.Show("Aplikaci se nepodařilo otevřít.\r\n\r\n"+error.Message,"Rozpočítáno",MessageBoxButtons.OK,MessageBoxIcon.Warning); return 1; } }
    }
    public static class SelfTest {
        /// <summary>
        /// Stops at the first failing check by throwing, so the report is written only when every
        /// check passed.
        /// </summary>
        private static void Check(bool ok,string name,List<string> results){if(!ok)throw new Exception(name);results.Add("PASS: "+name);}
        public static void Run(string report) {
            // Amounts are in hundredths of a crown: 57996850 is 579 968,50 Kč of debt in the
            // seeded project.
            var results=new List<string>(); var db=Logic.Seed(); var p=db.projects[0]; Logic.Validate(db); Check(Logic.Totals(p)["debt"]==57996850,"Počáteční dluh 579 968,50 Kč",results);
            // Each case adds a 100000 entry of one kind to a fresh clone and expects the listed
            // change: paid −100000, a +50000, b −50000, loan +100000.
            foreach(var c in new[]{new object[]{"paid",-100000L},new object[]{"a",50000L},new object[]{"b",-50000L},new object[]{"loan",100000L}}){var d=Logic.Clone(db);d.projects[0].items.Add(new Entry{kind=(string)c[0],amount=100000,description="Test"});Check(Logic.Totals(d.projects[0])["debt"]==57996850+(long)c[1],"Změna dluhu: "+c[0],results);}
            // "1 234,50" must parse to 123450 hundredths.
            Check(Logic.Money("1 234,50")==123450,"Český zápis částky",results); bool denied=false; try{Logic.Money("-1");}catch{denied=true;}Check(denied,"Odmítnutí záporné částky",results);
            var packed=BackupCodec.Pack(db,"zkusebni-heslo-123"); Check(!packed.Contains("Petr"),"Šifrovaná záloha neobsahuje čitelná data",results); Check(Logic.Totals(BackupCodec.Unpack(packed,"zkusebni-heslo-123").projects[0])["debt"]==57996850,"Obnova šifrované zálohy",results);
            denied=false; try{BackupCodec.Unpack(packed,"spatne-heslo");}catch{denied=true;}Check(denied,"Odmítnutí nesprávného hesla",results);
            var envelope = Logic.Json().Deserialize<CipherEnvelope>(packed);
            var alteredCiphertext=Convert.FromBase64String(envelope.ciphertext);
            // Flipping one bit of the ciphertext must make Unpack fail even with the right
            // password.
            alteredCiphertext[0]^=0x01;
            envelope.ciphertext=Convert.ToBase64String(alteredCiphertext);
            denied=false; try{BackupCodec.Unpack(Logic.Encode(envelope),"zkusebni-heslo-123");}catch{denied=true;}
            Check(denied,"Odmítnutí pozměněné šifrované zálohy",results);
            Check(BackupCodec.Unpack(BackupCodec.Pack(db,""),"").projects.Count==1,"Obnova nešifrované zálohy",results);
            // Test data goes to a uniquely named folder beside the report file.
            var folder=Path.Combine(Path.GetDirectoryName(Path.GetFullPath(report)),"test-data-"+Guid.NewGuid().ToString("N"));
            var store=new Store(folder,"","");
            try{
                var d=Logic.Clone(store.Db);d.projects[0].items.Add(new Entry{kind="paid",amount=12345,description="Test ukládání"});
                store.Save(d);var backupPath=store.Backup("test-password-123","Test");
                Check(File.Exists(backupPath),"Vytvoření zálohy na disku",results);
                // A second Store on the same folder must throw; if it opens, it is disposed and
                // the check fails.
                denied=false;try{var second=new Store(folder,"","");second.Dispose();}catch{denied=true;}
                Check(denied,"Ochrana před souběžným otevřením dat",results);
                // Restoring the seed replaces the saved data that held the extra 12345 entry,
                // which is why the reload below expects the seed debt again. Exactly one
                // "Pred-obnovou-*" backup must appear.
                store.Restore(db,false);Check(Directory.GetFiles(store.BackupDir,"Pred-obnovou-*").Length==1,"Záchranná záloha před obnovou",results);
            }finally{store.Dispose();}
            store=new Store(folder,"","");
            // Saving data with an unknown entry kind must throw and leave the data file
            // byte-for-byte unchanged.
            try{Check(Logic.Totals(store.Db.projects[0])["debt"]==57996850,"Opětovné načtení dat z disku",results);var raw=File.ReadAllText(store.DataPath);var invalid=Logic.Clone(store.Db);invalid.projects[0].items.Add(new Entry{kind="unknown",amount=100,description="Chyba"});denied=false;try{store.Save(invalid);}catch{denied=true;}Check(denied && raw==File.ReadAllText(store.DataPath),"Neplatná data nezmění soubor",results);}finally{store.Dispose();}
            File.WriteAllLines(report,results,Encoding.UTF8);
        }
    }
}
namespace GarteFen {
    public sealed class BillingParty {public string name="";public string address="";public string ico="";public string dic="";public string email="";
        /// <summary>
        /// True when any of the five fields is non-empty.
        /// </summary>
        public bool HasDetails { get { return !string.IsNullOrEmpty(name+address+ico+dic+email); } }
        /// <summary>
        /// Every field must be non-null and at most 180 characters; the null test runs first, so
        /// ico.Length is not read on null. Name and address are required only when asked. An ICO,
        /// if given, must be exactly eight digits.
        /// </summary>
        public void Validate(bool required){if(new[]{name,address,ico,dic,email}.Any(x=>x==null||x.Length>180)||(required&&(string.IsNullOrWhiteSpace(name)||string.IsNullOrWhiteSpace(address)))||(ico.Length>0&&!Regex.IsMatch(ico,"^[0-9]{8}$")))throw new Exception("Doplň název a adresu fakturační strany. IČO musí mít osm číslic.");}
    }
    public sealed class BillingContact {public string id=Guid.NewGuid().ToString("N");public BillingParty party=new BillingParty();public int dueDays=14;
        /// <summary>
        /// Contacts require a name and a due period of 0 to 365 days, on top of the party checks.
        /// </summary>
        public void Validate(){if(string.IsNullOrWhiteSpace(id)||party==null||string.IsNullOrWhiteSpace(party.name)||dueDays<0||dueDays>365)throw new Exception("Neplatný kontakt v adresáři.");party.Validate(false);}
    }
    public sealed class BillingSettings {public BillingParty supplier=new BillingParty();public List<BillingContact> contacts=new List<BillingContact>();public List<string> deletedInvoiceNumbers=new List<string>();public List<string> releasedInvoiceNumbers=new List<string>();public string iban="";public bool vatPayer;public int defaultVat=21;public long defaultHourlyRate;public long defaultHourlyRateEur;
        /// <summary>
        /// Reports configuration once supplier details, an IBAN, VAT payer status or a non-21
        /// default VAT is set.
        /// </summary>
        public bool Configured { get { return supplier.HasDetails||iban!=""||vatPayer||defaultVat!=21; } }
        /// <summary>
        /// A stored IBAN must already equal its normalized form. Contact ids must be unique, with
        /// at most 2000 contacts. Reserved numbers must be a four-digit year plus a counter other
        /// than 0000.
        /// </summary>
        public void Validate(){if(supplier==null||iban==null||(iban!=""&&BillingAccount.Normalize(iban)!=iban)||(defaultVat!=21&&defaultVat!=12)||defaultHourlyRateEur<0||defaultHourlyRateEur>Logic.Limit||defaultHourlyRate<0||defaultHourlyRate>Logic.Limit)throw new Exception("Neplatné nastavení fakturace.");supplier.Validate(false);if(contacts==null||contacts.Count>2000||contacts.Any(c=>c==null)||contacts.Select(c=>c.id).Distinct().Count()!=contacts.Count)throw new Exception("Neplatný adresář odběratelů.");foreach(var contact in contacts)contact.Validate();if(deletedInvoiceNumbers==null||releasedInvoiceNumbers==null||deletedInvoiceNumbers.Concat(releasedInvoiceNumbers).Any(n=>n==null||!Regex.IsMatch(n,"^[0-9]{4}(?!0000)[0-9]{4}$")))throw new Exception("Neplatný seznam použitých čísel faktur.");}
    }
    public static class BillingAccount {
        /// <summary>
        /// Whitespace is removed and letters uppercased first, so spaced or lowercase input
        /// normalizes the same way.
        /// </summary>
        public static string Normalize(string account){string value=Regex.Replace(account??"","\\s+","").ToUpperInvariant();if(value=="")return"";
            var match=Regex.Match(value,@"^(?:([0-9]{1,6})-)?([0-9]{1,10})/([0-9]{4})$");
            // The domestic form prefix-number/bank is padded to a 20-digit body of bank (4),
            // prefix (6) and number (10). For example, 19-123/0800 gives 0800, 000019, 0000000123.
            // Check digits are 98 minus the body's remainder with "CZ00" appended as 123500.
            if(match.Success){var padded=match.Groups[3].Value+match.Groups[1].Value.PadLeft(6,'0')+match.Groups[2].Value.PadLeft(10,'0');if(match.Groups[2].Value.All(x=>x=='0')||match.Groups[3].Value=="0000")throw new Exception("Neplatné číslo českého účtu.");value="CZ"+(98-Mod97(padded+"123500")).ToString("D2")+padded;}
            // The check re-inserts "CZ" and the two check digits after the 20-digit body, with
            // "12" and "35" standing for C and Z. A valid IBAN then leaves remainder 1 mod 97, so
            // a typo in any part is rejected.
            if(!Regex.IsMatch(value,"^CZ[0-9]{22}$")||Mod97(value.Substring(4)+"1235"+value.Substring(2,2))!=1)throw new Exception("Zadej platný český účet s kódem banky nebo český IBAN.");return value;}
        /// <summary>
        /// Digits are folded one at a time, so the remainder stays below 97 and no large number is
        /// ever built.
        /// </summary>
        private static int Mod97(string digits){int remainder=0;foreach(char digit in digits)remainder=(remainder*10+digit-'0')%97;return remainder;}
    }
    public sealed class JobInvoice {
        public bool vatPayer;
        public string currency = "CZK"; public string number=""; public string issued=""; public string due=""; public string supply=""; public string orderNumber=""; public string specificSymbol=""; public string paymentMethod="bank"; public BillingParty supplier=new BillingParty(); public BillingParty buyer=new BillingParty(); public string iban=""; public List<JobLine> lines=new List<JobLine>();
        public bool HasPaymentDetails() { return orderNumber != "" || specificSymbol != "" || paymentMethod != "bank"; }
        public long Total() { return lines.Sum(l => l.Gross()); }
        public string PaymentPayload() {
            // Cash invoices, invoices without an IBAN and unnumbered invoices get no payment
            // string.
            if (paymentMethod == "cash" || iban == "" || number == "") return "";
            // Builds an SPD payment string. Total is in hundredths, so 123450 becomes AM:1234.50
            // with an invariant decimal point. The invoice number serves as variable symbol.
            return "SPD*1.0*ACC:"+iban+"*AM:"+(Total()/100m).ToString("0.00",CultureInfo.InvariantCulture)+"*CC:"+currency+"*X-VS:"+number+(specificSymbol==""?"":"*X-SS:"+specificSymbol);
        }
        public void Validate(bool issuedInvoice) {
            DateTime issue=ParseDate(issued),due=ParseDate(this.due),supply=ParseDate(this.supply);
            // An issued invoice number must start with the issue year and not end in 0000. Due may
            // not precede issue, nor supply follow it. The substring is safe because issued has
            // already parsed as yyyy-MM-dd.
            if(currency!="CZK"&&currency!="EUR"||due<issue||supply>issue||issuedInvoice&&(!Regex.IsMatch(number,"^[0-9]{8}$")||!number.StartsWith(issued.Substring(0,4),StringComparison.Ordinal)||number.EndsWith("0000",StringComparison.Ordinal))||supplier==null||buyer==null||iban==null||(iban!=""&&BillingAccount.Normalize(iban)!=iban)||lines==null||lines.Count==0||lines.Count>1000)throw new Exception("Zkontroluj termíny, účet a položky dokladu.");
            supplier.Validate(true); buyer.Validate(true);
            if(orderNumber==null||orderNumber.Length>48||orderNumber.Any(char.IsControl))throw new Exception("Číslo objednávky může mít nejvýše 48 znaků na jednom řádku.");
            if(specificSymbol==null||!Regex.IsMatch(specificSymbol,@"\A[0-9]{0,10}\z"))throw new Exception("Specifický symbol může mít nejvýše 10 číslic.");
            if(paymentMethod!="bank"&&paymentMethod!="cash")throw new Exception("Vyber způsob platby.");
            if(vatPayer&&string.IsNullOrWhiteSpace(supplier.dic))throw new Exception("Doplň DIČ dodavatele.");
            var identifiers=new HashSet<string>();
            foreach(var line in lines){
                // Every line must share the invoice currency, not be a payment, and have a unique
                // id. Lines carry 21 or 12 % VAT for a VAT payer and 0 otherwise.
                if(line==null||line.currency!=currency||line.kind=="payment"||!identifiers.Add(line.id)||(vatPayer?(line.vat!=21m&&line.vat!=12m):line.vat!=0m))throw new Exception(vatPayer?"V této faktuře zadej na všech položkách DPH 21 % nebo 12 %.":"Faktura neplátce může obsahovat jen položky bez DPH.");
                line.Validate();
            }
            if(Total()>Logic.Limit)throw new Exception("Celková částka faktury je příliš vysoká.");
        }
        /// <summary>
        /// Only exact yyyy-MM-dd dates from year 1900 onward are accepted.
        /// </summary>
        public static DateTime ParseDate(string value) { DateTime result; if (!DateTime.TryParseExact(value,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out result)||result.Year<1900) throw new Exception("Neplatné datum faktury."); return result; }
        public static IEnumerable<JobInvoice> All(Database database) { return database.projects.Where(p=>p.jobs!=null).SelectMany(p=>p.jobs.customers).SelectMany(c=>c.invoices); }
        public static int Next(Database database,DateTime issueDate) {
            string year=issueDate.ToString("yyyy",CultureInfo.InvariantCulture);
            var released=database.billing.releasedInvoiceNumbers.Where(n=>n.StartsWith(year,StringComparison.Ordinal)).OrderBy(n=>n,StringComparer.Ordinal).FirstOrDefault();
            // The lowest released number for that year is reused first, as its four-digit counter;
            // otherwise counting continues sequentially.
            return released==null?NextSequential(database,issueDate):int.Parse(released.Substring(4),CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Takes the highest counter among that year's invoice, deleted and released numbers, and
        /// adds 1. Deleted numbers are therefore never reissued. With none, the default year+"0000"
        /// gives 1.
        /// </summary>
        public static int NextSequential(Database database,DateTime issueDate) { string year=issueDate.ToString("yyyy",CultureInfo.InvariantCulture); return 1+database.projects.Where(p=>p.jobs!=null).SelectMany(p=>p.jobs.customers).SelectMany(c=>c.invoices).Select(i=>i.number).Concat(database.billing.deletedInvoiceNumbers).Concat(database.billing.releasedInvoiceNumbers).Where(n=>n.StartsWith(year,StringComparison.Ordinal)).DefaultIfEmpty(year+"0000").Max(n=>int.Parse(n.Substring(4),CultureInfo.InvariantCulture)); }
    }
}
