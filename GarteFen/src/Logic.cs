/*
 * Parses and formats money kept as whole hundredths, computes project totals and running balances,
 * and checks and normalises a loaded Database in place. Which entry kinds count is set by a bit
 * mask of mechanics (loan, expense, payment, budget), either stored on the project or derived from
 * its mode. Includes, Mechanics, LinkExpenses, PaymentsOnly and BudgetOnly feed Totals,
 * OpeningExact and ComponentImpact. Validate fills missing fields, checks ids, amounts, dates and
 * attachments, and calls Totals on each project so that overflow surfaces as an exception. It then
 * raises the version number to match the features it finds. Running replays entries in date order,
 * starting from OpeningExact.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Security.Cryptography;

namespace GarteFen
{
 public static class Logic
 {
  /// <summary>
  /// The limit is in hundredths, so it is one billion currency units, which is the same ceiling
  /// Money enforces. Opening values and entry amounts must not exceed it, and totals are checked
  /// against it in absolute value.
  /// </summary>
  public const long Limit=100000000000L;
  /// <summary>
  /// These are bit flags that are combined with |. For example, 1|2|4 = 7 enables loans, shared
  /// expenses and custom payments together.
  /// </summary>
  public const int LoanMechanic=1, ExpenseMechanic=2, PaymentMechanic=4, BudgetMechanic=8;
  public static JavaScriptSerializer Json()
  {
   // A new serializer is built on every call, with a 64 MiB text limit and a nesting depth of 100.
   return new JavaScriptSerializer{MaxJsonLength=64*1024*1024,RecursionLimit=100};
  }
  public static string Encode(object v){return Json().Serialize(v);}
  /// <summary>
  /// Serializing and reading back yields a deep copy that shares no objects with d.
  /// </summary>
  public static Database Clone(Database d){return Json().Deserialize<Database>(Encode(d));}
  public static long Money(string s)
  {
   // Ordinary spaces and no-break spaces are stripped and a comma becomes a dot, so "1 234,5"
   // becomes "1234.5". The pattern then allows digits with at most two decimals, with no sign and
   // no exponent.
   s=(s??"").Replace(" ","").Replace("\u00A0","").Replace(',','.');
   if(!Regex.IsMatch(s,@"^\d+(\.\d{1,2})?$"))throw new Exception("Zadejte nezápornou částku, nejvýše se dvěma desetinnými místy.");
   decimal d;
   // A digit string too long for decimal fails TryParse and gets the same "too high" message as
   // values above 1 000 000 000.
   if(!decimal.TryParse(s,System.Globalization.NumberStyles.AllowDecimalPoint,System.Globalization.CultureInfo.InvariantCulture,out d)||d>1000000000m)throw new Exception("Částka je příliš vysoká.");
   // There are at most two decimals, so multiplying by 100 is exact: 1234.5 becomes 123450.
   return (long)(d*100);
  }
  /// <summary>
  /// Rounds to whole crowns, half away from zero, with Czech digit grouping. For example, 12350 is
  /// 123.50, which shows as 124.
  /// </summary>
  public static string Cash(long n){return (Math.Round(n/100m,0,MidpointRounding.AwayFromZero)).ToString("N0",System.Globalization.CultureInfo.GetCultureInfo("cs-CZ"))+" Kč";}
  public static string CashExact(long n){return (n/100m).ToString("N2",System.Globalization.CultureInfo.GetCultureInfo("cs-CZ"))+" Kč";}
  public static string CurrencyUnit(string currency){return currency=="EUR"?"€":"Kč";}
  /// <summary>
  /// Euro amounts always keep their cents, while crown amounts are rounded to whole crowns.
  /// </summary>
  public static string Cash(string currency,long n){return currency=="EUR"?CashExact(currency,n):Cash(n);}
  public static string CashExact(string currency,long n){return currency=="EUR"?(n/100m).ToString("N2",System.Globalization.CultureInfo.GetCultureInfo("cs-CZ"))+" €":CashExact(n);}
  /// <summary>
  /// Uses a Czech decimal comma and no grouping, so 123450 becomes "1234,50".
  /// </summary>
  public static string DecimalText(long n){return (n/100m).ToString("0.00",System.Globalization.CultureInfo.GetCultureInfo("cs-CZ"));}
  /// <summary>
  /// s is in hundredths of a percent. For example, Part(10001, 5000) = 5000.5, which rounds to
  /// 5001.
  /// </summary>
  public static long Part(long n,int s){return (long)Math.Round(n*(decimal)s/10000m,0,MidpointRounding.AwayFromZero);}
  /// <summary>
  /// Starts each bucket from the opening state and adds every item to the bucket of its kind with
  /// checked arithmetic, so a long overflow throws. A kind other than the four keys makes the
  /// dictionary indexer throw.
  /// </summary>
  public static Dictionary<string,long> TotalsLegacy(Project p)
  {
   var t=new Dictionary<string,long>{{"loan",p.open.loan},{"paid",p.open.paid},{"a",p.open.a},{"b",p.open.b}};
   foreach(var e in p.items)t[e.kind]=checked(t[e.kind]+e.amount);
   foreach(var v in t.Values)if(v>Limit)throw new Exception("Součet překročil limit projektu.");
   // Shares are in hundredths of a percent: 10000 is 100 %. Example: a=1 000, b=600, share 5000
   // gives (1 000·5000 − 600·5000)/10000 = 200.
   t["balance"]=(long)Math.Round((t["a"]*(decimal)p.share-t["b"]*(decimal)(10000-p.share))/10000,0,MidpointRounding.AwayFromZero);
   // Example: loan 700, paid 186 and balance 200 give a debt of 714.
   t["debt"]=t["loan"]-t["paid"]+t["balance"];
   return t;
  }
  /// <summary>
  /// Accepts only versions 2 and 3 with 1 to 200 projects. It fills defaults for missing text, runs
  /// Totals on each project, and always leaves the version at 3.
  /// </summary>
  public static void ValidateLegacy(Database d)
  {
   if(d==null||d.version<2||d.version>3||d.projects==null||d.projects.Count==0||d.projects.Count>200)throw new Exception("Neplatný formát dat nebo nepodporovaná verze.");
   var ids=new HashSet<string>();
   foreach(var p in d.projects)
   {
    // HashSet.Add returns false for a repeated id, so duplicate project ids fail here.
    if(p==null||string.IsNullOrWhiteSpace(p.id)||!ids.Add(p.id)||string.IsNullOrWhiteSpace(p.name)||string.IsNullOrWhiteSpace(p.creditor)||string.IsNullOrWhiteSpace(p.debtor)||p.share<0||p.share>10000||p.open==null||p.items==null||p.panels==null)throw new Exception("Neplatné nastavení projektu.");
    if(p.mode==null)p.mode="loan";
    if(new[]{"loan","household","personal"}.Contains(p.mode)==false)throw new Exception("Neplatný režim projektu.");
    foreach(var v in new[]{p.open.loan,p.open.paid,p.open.a,p.open.b})if(v<0||v>Limit)throw new Exception("Neplatný počáteční stav.");
    var entries=new HashSet<string>();
    foreach(var e in p.items)
    {
     // The date must match yyyy-MM-dd exactly under the invariant culture. A single-digit month
     // such as "2020-1-05" is rejected.
     if(e==null||string.IsNullOrEmpty(e.id)||!entries.Add(e.id)||!new[]{"loan","paid","a","b"}.Contains(e.kind)||e.amount<=0||e.amount>Limit||!DateTime.TryParseExact(e.date,"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out _)||string.IsNullOrWhiteSpace(e.description))throw new Exception("Neplatná finanční položka.");
     if(e.note==null)e.note="";
     if(e.category==null)e.category="";
    }
    var panels=new HashSet<string>();
    foreach(var pan in p.panels)
    {
     if(pan==null||string.IsNullOrEmpty(pan.id)||!panels.Add(pan.id)||!new[]{"loan","paid","a","b","balance","note"}.Contains(pan.kind)||string.IsNullOrWhiteSpace(pan.title))throw new Exception("Neplatný panel.");
    }
    if(p.note==null)p.note="";
    if(p.title==null)p.title="Aktuální dluh";
    // The result is discarded; the call only lets Totals throw for a sum over the limit.
    Totals(p);
   }
   // The selected id must name one of the projects checked above.
   if(!ids.Contains(d.selected))throw new Exception("Vybraný projekt neexistuje.");
   if(d.mail==null)d.mail=new MailSettings();
   d.version=3;
  }
  public static Database Seed()
  {
   // Opening values below are in hundredths, so loan 70000000 is 700 000 units.
   var d=new Database();
   var p=Project.Create("Dům · Jan a Karel");
   p.open=new Opening{loan=70000000,paid=18650000,a=18537400,b=5243700};
   p.note="Společné náklady dělíme napůl.\r\nSplátky snižují dluh v plné výši.\r\n\r\nPočáteční součty pocházejí ze snímku Excelu. Historické položky nejsou jednotlivě importované.";
   d.projects.Add(p);
   // Selecting the sample project lets the selected-project check in validation pass.
   d.selected=p.id;
   return d;
  }
  public static long PanelValue(Project p,PanelData panel)
  {
   // A custom panel sums only the payment stream named by its text, comparing trimmed names
   // without regard to case. Panels "Nájem" and " nájem" therefore show the same total.
   if(panel.kind=="custom")
    return p.items.Where(e=>e.kind=="custom"&&string.Equals((e.paymentName??"").Trim(),(panel.text??"").Trim(),StringComparison.OrdinalIgnoreCase)).Sum(e=>e.amount);
   // In shared-expense projects, "A" is nominally the creditor. In individual budgets,
   // the same role is the first visible participant and adjustments are included in it.
   if(panel.kind=="a"&&p.mode=="personal")return Totals(p)["a"]+Totals(p)["custom"];
   return Totals(p)[panel.kind];
  }
  /// <summary>
  /// Adds A's share of its opening spending to the share-weighted impact of its non-personal
  /// expenses and refunds. Example: open.a 1000 at share 5000 gives 500; an A expense of 200 at
  /// 5000 adds 100; a refund of 40 subtracts 20; the total is 580.
  /// </summary>
  public static long CreditorContribution(Project p)
  {
   if(!Includes(p,"a"))return 0;
   decimal total=(decimal)p.open.a*(p.openingShare??p.share)/10000m;
   foreach(var e in p.items)
    if(!e.personal&&(e.kind=="a"||e.kind=="refundA"))total+=ComponentImpact(p,e);
   return Round(total);
  }
  public static decimal ExactImpact(Project p,Entry e)
  {
   // When expenses are tracked separately from the loan, expenses and refunds leave the running
   // debt unchanged.
   if(!LinkExpenses(p)&&(e.kind=="a"||e.kind=="b"||e.kind=="refundA"||e.kind=="refundB"))return 0;
   return ComponentImpact(p,e);
  }
  /// <summary>
  /// Returns the signed change one entry makes to the balance, testing cases in order. Excluded
  /// kinds give 0. Budget kinds count only in budget-only projects, and payments-only projects
  /// count only custom entries. Personal mode treats loan as income and a or custom as spending. In
  /// other modes, loans raise the debt and repayments lower it.
  /// </summary>
  static decimal ComponentImpact(Project p,Entry e)
  {
   if(!Includes(p,e.kind))return 0m;
   if(e.kind.StartsWith("budget",StringComparison.Ordinal))return BudgetOnly(p)?(e.kind=="budgetExpense"?-e.amount:e.amount):0;
   if(PaymentsOnly(p))return e.kind=="custom"?e.amount:0;
   if(p.mode=="personal")return e.kind=="loan"?e.amount:e.kind=="a"||e.kind=="custom"?-e.amount:e.kind=="refundA"?e.amount:0;
   if(e.kind=="loan"||e.kind=="reverse")return e.amount;
   if(e.kind=="paid")return -e.amount;
   // Personal-flagged entries are tested only after loan, paid and reverse, so the flag zeroes
   // shared expenses and refunds alone.
   if(e.personal)return 0m;
   int s=e.share??p.share;
   // Example: with share 6000, an A expense of 1000 gives +600 and a B expense of 1000 gives −400.
   if(e.kind=="a")return e.amount*(decimal)s/10000m;
   if(e.kind=="b")return -e.amount*(decimal)(10000-s)/10000m;
   if(e.kind=="refundA")return -e.amount*(decimal)s/10000m;
   if(e.kind=="refundB")return e.amount*(decimal)(10000-s)/10000m;
   return 0m;
  }
  /// <summary>
  /// Rounds half away from zero, so 2.5 becomes 3 and −2.5 becomes −3.
  /// </summary>
  public static long Round(decimal n){return (long)Math.Round(n,0,MidpointRounding.AwayFromZero);}
  public static decimal OpeningExact(Project p)
  {
   // This is the starting value for Running. Payment-only projects start at 0, and stored
   // budget-only ones start at budgetOpening.
   if(PaymentsOnly(p))return 0;
   if(p.mechanics.HasValue&&BudgetOnly(p))return p.budgetOpening;
   if(p.mode=="personal")return p.open.loan-p.open.a;
   decimal owed=(Includes(p,"loan")?p.open.loan:0)-(Includes(p,"paid")?p.open.paid:0);
   // Weighted by the opening share. Example: at 5000, a 1000 and b 600 give (5 000 000 − 3 000
   // 000)/10000 = 200.
   decimal balance=Includes(p,"a")&&LinkExpenses(p)
    ?((decimal)p.open.a*(p.openingShare??p.share)-(decimal)p.open.b*(10000-(p.openingShare??p.share)))/10000
    :0;
   return owed+balance;
  }
  /// <summary>
  /// Buckets start at the opening values, and a mechanic that is not included zeroes its bucket.
  /// Each included entry is added to its own bucket; a personal-flagged expense outside personal
  /// mode goes to "personal" instead, with refunds subtracted. The derived keys budget, balance and
  /// debt are added last.
  /// </summary>
  public static Dictionary<string,long> Totals(Project p)
  {
   var t=new Dictionary<string,long>{{"loan",p.open.loan},{"paid",p.open.paid},{"a",p.open.a},{"b",p.open.b},{"reverse",0},{"personal",0},{"custom",0},{"budgetIncome",0},{"budgetExpense",0},{"budgetRefund",0}};
   // The balance is kept as a decimal and rounded only once at the end, so share fractions of many
   // entries do not drift.
   decimal sum=(p.open.a*(decimal)(p.openingShare??p.share)-p.open.b*(decimal)(10000-(p.openingShare??p.share)))/10000m;
   foreach(var k in new[]{"loan","paid","a","b"})if(!Includes(p,k))t[k]=0;
   if(!Includes(p,"a")) sum=0;
   foreach(var e in p.items)
   {if(!Includes(p,e.kind))continue;
    // Budget kinds keep gross sums here; refunds are netted out of expenses further down.
    if(e.kind.StartsWith("budget",StringComparison.Ordinal))t[e.kind]+=e.amount;
    else if(e.kind=="custom")t["custom"]=checked(t["custom"]+e.amount);
    else if(e.kind=="loan"||e.kind=="paid"||e.kind=="reverse")t[e.kind]=checked(t[e.kind]+e.amount);
    else if(e.personal&&p.mode!="personal")t["personal"]+=e.kind.StartsWith("refund")?-e.amount:e.amount;
    else if(e.kind=="a"||e.kind=="b")t[e.kind]+=e.amount;
    else if(e.kind=="refundA")t["a"]-=e.amount;
    else if(e.kind=="refundB")t["b"]-=e.amount;
    // Every expense and refund feeds the weighted balance, including personal-flagged ones, for
    // which ComponentImpact returns 0 outside personal mode.
    if(e.kind=="a"||e.kind=="b"||e.kind=="refundA"||e.kind=="refundB")sum+=ComponentImpact(p,e);
   }
   // The check covers the buckets filled so far; budget, balance and debt are added after it.
   foreach(var v in t.Values)if(Math.Abs(v)>Limit)throw new Exception("Součet překročil limit projektu.");
   // The budget's own opening balance is separate from other participants' ordinary expenses/refunds.
   // Ordinary household refunds therefore must not be deducted from its saving remainder.
   t["budget"]=(Mechanics(p)&BudgetMechanic)==0?0:p.mode=="personal"?(t["loan"]-t["a"]-t["custom"]):p.budgetOpening+t["budgetIncome"]-t["budgetExpense"]+t["budgetRefund"];
   // The remainder above uses gross figures before refunds are netted out of expenses. Example:
   // opening 0, income 1000, expense 300, refund 50 give a budget of 750 and a shown expense of
   // 250.
   t["budgetExpense"]-=t["budgetRefund"];
   t["balance"]=Round(sum);
   // Payment-only projects reconcile only entries actually assigned to the project,
   // without inventing the separate house/household debts.
   t["debt"]=PaymentsOnly(p)?t["custom"]:BudgetOnly(p)?t["budget"]:(t["loan"]-t["paid"]+t["reverse"]+(LinkExpenses(p)?t["balance"]:0));
   return t;
  }
  public static List<Entry> Ordered(Project p)
  {
   // Dates are ISO strings, so ordinal order is chronological. Entries on the same day keep their
   // list order through the index.
   return p.items.Select((e,i)=>new{e,i}).OrderBy(x=>x.e.date,StringComparer.Ordinal).ThenBy(x=>x.i).Select(x=>x.e).ToList();
  }
  public static Dictionary<string,long> Running(Project p)
  {
   // Keys each entry id to the rounded balance after that entry, while the sum itself stays a
   // decimal. Two half-unit entries give 0.5 and then 1.0, shown as 1 and 1; rounding at each step
   // would give 1 and then 2.
   decimal current=OpeningExact(p);
   var result=new Dictionary<string,long>();
   foreach(var e in Ordered(p)){current+=ExactImpact(p,e);result[e.id]=Round(current);}
   return result;
  }
  public static void Validate(Database d)
  {
   // Accepts versions 2 to 17 and at most 200 projects; unlike ValidateLegacy, zero projects are
   // allowed.
   if(d==null||d.version<2||d.version>17||d.projects==null||d.projects.Count>200)throw new Exception("Neplatný formát dat nebo nepodporovaná verze.");
   var ids=new HashSet<string>();
   long currentAttachmentBytes=0;
   foreach(var p in d.projects)
   {
    // Currency is checked only for non-null projects; a null project fails on the next line.
    if(p!=null&&p.currency!="CZK"&&p.currency!="EUR")throw new Exception("Neplatná měna projektu.");
    if(p==null||string.IsNullOrWhiteSpace(p.id)||!ids.Add(p.id)||string.IsNullOrWhiteSpace(p.name)||string.IsNullOrWhiteSpace(p.creditor)||string.IsNullOrWhiteSpace(p.debtor)||p.share<0||p.share>10000||p.open==null||p.items==null||p.panels==null)throw new Exception("Neplatné nastavení projektu.");
    // Job data validates itself. The version is raised to at least 7, or to 8 or 9 when rounding
    // lines or presets are present.
    if(p.jobs!=null){p.jobs.Validate();if(p.jobs.presets.Count>0)d.version=Math.Max(d.version,9);d.version=Math.Max(d.version,7);if(p.jobs.customers.Any(c=>c.lines.Any(l=>l.roundToCrown)))d.version=Math.Max(d.version,8);}
    // Merges the project's category list with the categories used by entries, then trims them and
    // removes blanks and case-insensitive duplicates.
    p.categories=(p.categories??new List<string>()).Concat(p.items.Where(e=>e!=null).Select(e=>e.category)).Where(x=>!string.IsNullOrWhiteSpace(x)).Select(x=>x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    if(p.mode==null)p.mode="loan";
    if(new[]{"loan","household","personal","payments","custom"}.Contains(p.mode)==false)throw new Exception("Neplatný režim projektu.");
    // A missing opening share defaults to the current share before the range check.
    if(!p.openingShare.HasValue)p.openingShare=p.share;
    if(p.openingShare<0||p.openingShare>10000)throw new Exception("Neplatný počáteční podíl.");
    foreach(var v in new[]{p.open.loan,p.open.paid,p.open.a,p.open.b})if(v<0||v>Limit)throw new Exception("Neplatný počáteční stav.");
    var entries=new HashSet<string>();
    foreach(var e in p.items)
    {
     if(e==null||string.IsNullOrEmpty(e.id)||!entries.Add(e.id)||!new[]{"loan","paid","reverse","a","b","refundA","refundB","custom","budgetIncome","budgetExpense","budgetRefund"}.Contains(e.kind)||e.amount<=0||e.amount>Limit||!DateTime.TryParseExact(e.date,"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out _)||string.IsNullOrWhiteSpace(e.description))throw new Exception("Neplatná finanční položka.");
     if(p.mode=="payments"&&e.kind!="custom")throw new Exception("Projekt vlastních plateb obsahuje jiný typ položky.");
     if(e.kind=="custom"&&(string.IsNullOrWhiteSpace(e.paymentName)||e.paymentName.Length>80))throw new Exception("Vlastní platbě chybí označení.");
     // An entry without its own share takes the project share, so later calculations never see
     // null.
     if(!e.share.HasValue)e.share=p.share;
     if(e.share<0||e.share>10000)throw new Exception("Neplatný podíl položky.");
     if(e.note==null)e.note="";
     e.category=(e.category??"").Trim();
     if(e.attachments==null)e.attachments=new List<AttachmentData>();
     var attachmentIds=new HashSet<string>();
     foreach(var a in e.attachments)
     {
      // The name must be a bare file name with no directory part and no invalid characters. The
      // Base64 text may be at most 7 MiB.
      if(a==null||string.IsNullOrWhiteSpace(a.id)||!attachmentIds.Add(a.id)||string.IsNullOrWhiteSpace(a.name)||a.name!=Path.GetFileName(a.name)||a.name.IndexOfAny(Path.GetInvalidFileNameChars())>=0||a.content==null||a.content.Length>7*1024*1024)throw new Exception("Neplatná příloha.");
      byte[] bytes; try{bytes=Convert.FromBase64String(a.content);}catch{throw new Exception("Poškozená příloha.");}
      // The decoded size is limited to 5 MiB per file. The running counter spans all projects,
      // which enforces the 25 MiB total.
      if(bytes.Length>5*1024*1024)throw new Exception("Příloha přesahuje 5 MB.");
      currentAttachmentBytes+=bytes.Length;
      if(currentAttachmentBytes>25*1024*1024)throw new Exception("Přílohy všech projektů přesahují 25 MB.");
      // The stored hash must equal the lowercase hex SHA-256 of the decoded bytes, compared
      // exactly, so an uppercase stored hash does not match.
      using(var hash=SHA256.Create())if(BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-","").ToLowerInvariant()!=a.sha256)throw new Exception("Kontrolní součet přílohy nesouhlasí.");
     }
    }
    var panels=new HashSet<string>();
    foreach(var pan in p.panels)
    {
     if(pan==null||string.IsNullOrEmpty(pan.id)||!panels.Add(pan.id)||!new[]{"loan","paid","reverse","a","b","balance","personal","note","custom","budgetIncome","budgetExpense"}.Contains(pan.kind)||string.IsNullOrWhiteSpace(pan.title))throw new Exception("Neplatný panel.");
    }
    if(p.note==null)p.note="";
    if(p.title==null)p.title="Aktuální dluh";
    // Called only so that a total above Limit, or a checked overflow, throws during validation.
    Totals(p);
   }
   d.billing=d.billing??new BillingSettings();
   d.billing.Validate();
   var invoices=JobInvoice.All(d).ToList();
   var usedNumbers=invoices.Select(i=>i.number).Concat(d.billing.deletedInvoiceNumbers).Concat(d.billing.releasedInvoiceNumbers).ToList();
   // Numbers of live invoices, deleted numbers and released numbers together must all be distinct,
   // so a released number cannot also be in use.
   if(usedNumbers.Distinct().Count()!=usedNumbers.Count)throw new Exception("Čísla faktur v profilu se opakují nebo už byla použita.");
   // Each feature check raises the version to the lowest one that knows the feature, using
   // Math.Max so an earlier higher value stays.
   if(d.billing.Configured||d.projects.Where(p=>p.jobs!=null).SelectMany(p=>p.jobs.customers).Any(c=>c.billing.HasDetails||c.dueDays!=14||c.invoices.Count>0))d.version=Math.Max(d.version,10);
   if(d.billing.contacts.Count>0)d.version=Math.Max(d.version,11);
   if(d.billing.deletedInvoiceNumbers.Count>0||d.billing.releasedInvoiceNumbers.Count>0||invoices.Any(i=>i.HasPaymentDetails()))d.version=Math.Max(d.version,12);
   if(d.projects.Where(p=>p.jobs!=null).Any(p=>p.jobs.customers.Any(c=>c.pinned)))d.version=Math.Max(d.version,13);
   if(d.projects.Where(p=>p.jobs!=null).Any(p=>p.jobs.customers.Any(c=>c.invoiceOnly)))d.version=Math.Max(d.version,14);
   if(d.billing.defaultHourlyRate>0)d.version=Math.Max(d.version,15);
   if(d.projects.Any(p=>p.jobs!=null&&p.jobs.customers.Any(c=>c.pinOrder>0)))d.version=16;
   if(d.projects.Any(p=>p.vault))d.version=17;
   // An empty profile clears the selection; otherwise the selected id must exist.
   if(d.projects.Count==0)d.selected="";
   else if(!ids.Contains(d.selected))throw new Exception("Vybraný projekt neexistuje.");
   if(d.mail==null)d.mail=new MailSettings();
   if(d.history==null)d.history=new List<AuditRecord>();
   if(d.history.Any(h=>h==null||h.utc==null||h.action==null))throw new Exception("Neplatná historie změn.");
   if(d.auto==null)d.auto=new AutoBackupSettings();
   // Backup interval must be 5 to 1440 minutes, and the e-mail interval 1 to 720 hours.
   if(d.auto.minutes<5||d.auto.minutes>24*60||d.auto.emailHours<1||d.auto.emailHours>30*24)throw new Exception("Neplatný interval automatických záloh.");
   // Older files, exports and existing installations continue to activate the module
   // when a valid block is present. A new workspace starts off and switches itself on
   // with the first naming profile or customer. Version 6 is therefore used only for
   // real module data, so rolling the app back can still open a new plain workspace.
   d.jobs=d.jobs??new JobsWorkspace();
   d.jobs.Validate();
   if(d.jobs.presets.Count>0)d.version=Math.Max(d.version,9);
   if(d.jobs.customers.Any(c=>c.lines.Any(l=>l.roundToCrown)))d.version=Math.Max(d.version,8);
   // The version ends at least at 5, or at 6 once the jobs module is on or has customers.
   d.version=Math.Max(d.version,(d.jobs.enabled||d.jobs.customers.Count>0)?6:5);
  }
  public static Database Empty(string name)
  {
   var d=new Database();
   d.profileName=name;
   // Validation fills the default settings and sets the version of the new profile.
   Validate(d);
   return d;
  }
  public static List<Project> PinnedProjects(Database db){
   // OrderBy is stable, so projects with equal pinOrder keep their list order.
   return db.projects.Where(p=>p.pinned).OrderBy(p=>p.pinOrder).ToList();
  }
  /// <summary>
  /// insertion is a gap index from 0 to Count. Returns false for an unknown id or a move that
  /// changes nothing.
  /// </summary>
  public static bool MovePinned(Database db,string id,int insertion){
   var pinned=PinnedProjects(db);var from=pinned.FindIndex(p=>p.id==id);if(from<0)return false;
   insertion=Math.Max(0,Math.Min(insertion,pinned.Count));
   // The visible insertion marker may be after the source item. After removal,
   // every later item has shifted one place left.
   if(from<insertion)insertion--;
   if(from==insertion)return false;
   var p=pinned[from];pinned.RemoveAt(from);pinned.Insert(insertion,p);
   // Renumbering from 1 removes any gaps or duplicate orders left from earlier.
   for(int i=0;i<pinned.Count;i++)pinned[i].pinOrder=i+1;
   return true;
  }
  /// <summary>
  /// True for all modes except personal budgets and loans recognised as simple.
  /// </summary>
  public static bool CustomMechanics(Project p){return p.mode=="custom"||p.mode=="household"||p.mode=="payments"||(p.mode=="loan"&&!IsSimpleLoan(p));}
  public static int Mechanics(Project p)
  {
   // A stored mask wins; otherwise the mask is derived from the mode.
   if(p.mechanics.HasValue)return p.mechanics.Value;
   if(p.mode=="personal")return BudgetMechanic;
   if(p.mode=="custom")return (LoanMechanic|PaymentMechanic)|(p.simpleLoan==true?0:ExpenseMechanic);
   if(p.mode=="payments")return PaymentMechanic;
   // A household always has shared expenses. It gains loans only with an opening loan or loan
   // entries, and payments only when custom entries exist.
   if(p.mode=="household")return (p.open.loan!=0||p.items.Any(e=>e.kind=="loan")?LoanMechanic:0)|ExpenseMechanic|(p.items.Any(e=>e.kind=="custom")?PaymentMechanic:0);
   return IsSimpleLoan(p)?LoanMechanic:(LoanMechanic|ExpenseMechanic|PaymentMechanic);
  }
  public static string[] AvailableEntryKinds(Project project)
  {
   int m=Mechanics(project);List<string> kinds=new List<string>();
   // Unconverted personal budgets still use the kinds loan, a and refundA for income, spending and
   // refunds.
   bool pureBudget=project.mode=="personal"&&!project.mechanics.HasValue;
   if((m&BudgetMechanic)!=0)kinds.AddRange(pureBudget?new[]{"loan","a","refundA"}:new[]{"budgetIncome","budgetExpense","budgetRefund"});
   if((m&ExpenseMechanic)!=0)kinds.AddRange(new[]{"b","a"});
   // Without the loan mechanic, expense projects still get paid and reverse for settling between
   // participants.
   if((m&LoanMechanic)!=0)kinds.AddRange(new[]{"loan","paid"});else if((m&ExpenseMechanic)!=0)kinds.AddRange(new[]{"paid","reverse"});
   if((m&ExpenseMechanic)!=0)kinds.AddRange(new[]{"refundA","refundB"});
   if((m&PaymentMechanic)!=0)kinds.Add("custom");
   return kinds.Distinct().ToArray();
  }
  public static bool ShowsPanel(Project p,PanelData panel)
  {
   // Projects on fixed mechanics show every panel.
   if(!CustomMechanics(p))return true;
   if(panel.kind=="custom")return (Mechanics(p)&PaymentMechanic)!=0;
   if(panel.kind=="paid"&&p.mode!="household")return (Mechanics(p)&LoanMechanic)!=0;
   if(panel.kind=="balance")return (Mechanics(p)&ExpenseMechanic)!=0;
   return panel.kind=="note"||Includes(p,panel.kind);
  }
  public static bool Includes(Project p,string kind)
  {
   // Without a stored mask, every kind counts. Otherwise paid and reverse need either loans or
   // expenses, while a, b and refunds need expenses. For example, with mask 2, paid counts but
   // loan does not.
   if(!p.mechanics.HasValue)return true;
   int m=kind.StartsWith("budget",StringComparison.Ordinal)?BudgetMechanic:kind=="custom"?PaymentMechanic:kind=="loan"?LoanMechanic:(kind=="paid"||kind=="reverse")?(LoanMechanic|ExpenseMechanic):ExpenseMechanic;
   return (Mechanics(p)&m)!=0;
  }
  public static bool HasSharedExpensesForReport(Project p)
  {
   return (Mechanics(p)&ExpenseMechanic)!=0;
  }
  public static bool BudgetOnly(Project p)
  {
   // True only when the budget bit is the sole bit set.
   return Mechanics(p)==BudgetMechanic;
  }
  public static void SetMechanics(Project p,int active,bool separate)
  {
   // Converts a personal budget to stored mechanics. Opening income minus spending becomes
   // budgetOpening, so open.loan 5000 and a 1200 give 3800. Entry kinds are renamed: loan becomes
   // budgetIncome, refundA becomes budgetRefund, and all others become budgetExpense. Switching
   // the mode to custom stops the conversion from running again.
   if(p.mode=="personal"){
    // The first opening value represents existing saving. Money already
    // received or paid belongs to the income/expense mechanic opened afterwards.
    p.budgetOpening=p.open.loan-p.open.a;p.open.loan=0;p.open.a=0;
    foreach(var e in p.items)e.kind=e.kind=="loan"?"budgetIncome":e.kind=="refundA"?"budgetRefund":"budgetExpense";
    foreach(var panel in p.panels){if(panel.kind=="loan")panel.kind="budgetIncome";else if(panel.kind=="a")panel.kind="budgetExpense";}
    p.mode="custom";
   }
   p.mechanics=active;p.separateExpenses=separate;
  }
  public static bool PaymentsOnly(Project p)
  {
   // With a stored mask, only the payment bit alone counts; otherwise the mode decides.
   return p.mechanics.HasValue?Mechanics(p)==PaymentMechanic:p.mode=="payments";
  }
  public static bool LinkExpenses(Project p)
  {
   // Expenses feed the debt unless separate tracking is chosen while the loan mechanic is active.
   return !p.separateExpenses||(Mechanics(p)&LoanMechanic)==0;
  }
  public static bool IsSimpleLoan(Project project)
  {
   // A stored mask rules a project out. Otherwise it needs the simple flag, or all of these: no
   // expense choice, zero A and B openings, 50/50 shares, and only loan, paid or reverse entries.
   return project.mode=="loan"&&!project.mechanics.HasValue&&(project.simpleLoan==true||(!project.sharedExpensesChosen&&project.open.a==0&&project.open.b==0&&project.share==5000&&(project.openingShare??5000)==5000&&project.items.All(entry=>entry.kind=="loan"||entry.kind=="paid"||entry.kind=="reverse")));
  }
  public static bool Placeholder(Database d)
  {
   // Recognises the untouched starter workspace: a single unconfigured personal project with the
   // default name, no data and no lock.
   if(d.projects.Count!=1)return false;var p=d.projects[0];
   return !p.configured&&p.name=="Můj přehled"&&p.mode=="personal"&&p.items.Count==0&&p.open.loan==0&&p.open.paid==0&&p.open.a==0&&p.open.b==0&&string.IsNullOrEmpty(p.note)&&!p.locked;
  }
  public static Project NewNamedProject(string name,string mode,string first,string second,long opening,string paymentLabel="")
  {
   if(string.IsNullOrWhiteSpace(name)||name.Trim().Length>80)throw new Exception("Pojmenuj projekt (nejvýše 80 znaků).");
   // Personal and payment projects do not need two named participants; blank names get defaults
   // below.
   if(mode!="personal"&&mode!="payments"&&(string.IsNullOrWhiteSpace(first)||string.IsNullOrWhiteSpace(second)))throw new Exception("Vyplň jména obou účastníků.");
    // Matches the 80-character limit Validate places on paymentName.
    if((paymentLabel??"").Length>80)throw new Exception("Označení vlastní platby může mít nejvýše 80 znaků.");
   var p=Project.Create(name.Trim());p.mode=mode;p.configured=true;
   p.creditor=string.IsNullOrWhiteSpace(first)?"Já":first.Trim();
   p.debtor=(mode=="personal"?"Další účastník":string.IsNullOrWhiteSpace(second)?"Příjemce":second.Trim());
   p.openingShare=5000;
   // The opening amount is stored as open.loan in every mode; for personal budgets it serves as
   // opening income.
   p.open.loan=opening;p.note="";
   if(mode=="custom")
   {
    p.title="Aktuální dluh";
    var paymentName=string.IsNullOrWhiteSpace(paymentLabel)?"Vlastní platba":paymentLabel.Trim();
    p.panels=new List<PanelData>{new PanelData{kind="paid",title="Splátky dluhu"},new PanelData{kind="custom",title=paymentName,text=paymentName}};
   }
   else if(mode=="payments")
   {
    p.title="Celkem zaplaceno";
    // The panel text equals the project name, so PanelValue sums entries whose paymentName is that
    // name.
    p.panels=new List<PanelData>{new PanelData{kind="custom",title=name.Trim(),text=name.Trim()}};
   }
   else if(mode=="personal")
   {
    p.title="Zůstatek rozpočtu";
    p.panels=new List<PanelData>{new PanelData{kind="loan",title="Příjmy"},new PanelData{kind="a",title="Výdaje"}};
   }
   else
   {p.title=mode=="household"?"Vzájemné vyrovnání":"Aktuální dluh";p.panels=new List<PanelData>{new PanelData{kind="paid",title="Splátky"},new PanelData{kind="a",title=p.creditor+" zaplatil/a"},new PanelData{kind="b",title=p.debtor+" zaplatil/a"}};}
   return p;
  }
  /// <summary>
  /// Any exception from Money gives false with value 0.
  /// </summary>
  public static bool TryMoney(string s,out long value){try{value=Money(s);return true;}catch{value=0;return false;}}
  // Both currencies are kept in hundredths, so the currency does not change the parsing.
  public static bool TryMoney(string s,string currency,out long value){return TryMoney(s,out value);}
  public static bool Decimal(string s,out long value){return TryMoney(s,out value);}
  /// <summary>
  /// Returns the amount in hundredths, or -1 when the text is not a valid amount.
  /// </summary>
  public static long Amount(string s){long v;return TryMoney(s,out v)?v:-1;}
  /// <summary>
  /// A VAT rate in percent, 0..100; an empty text means no VAT.
  /// </summary>
  public static decimal Number(string s)
  {
   // Example: "21 %" gives 21 and "12,5" gives 12.5. A sign is not among the allowed styles, so
   // negative input fails to parse and throws.
   s=(s??"").Replace(" ","").Replace("\u00A0","").Replace("%","").Replace(',','.');
   if(s=="")return 0;
   decimal d;
   if(!decimal.TryParse(s,System.Globalization.NumberStyles.AllowDecimalPoint,System.Globalization.CultureInfo.InvariantCulture,out d)||d>100)throw new Exception("Zadejte sazbu DPH od 0 do 100 %.");
   return d;
  }
  public static bool Valid(string name){return !string.IsNullOrWhiteSpace(name);}
  public static bool ValidEmail(string s){try{return new System.Net.Mail.MailAddress(s).Address==s.Trim();}catch{return false;}}
  /// <summary>
  /// After trimming, the text needs uppercase CZ followed by 8 to 10 digits.
  /// </summary>
  public static bool ValidDic(string s){return Regex.IsMatch((s??"").Trim(),"^CZ[0-9]{8,10}$");}
  /// <summary>
  /// A firm name reduced to lowercase words of letters and digits, so "Firma, s. r. o." and
  /// "firma s.r.o." compare equal.
  /// </summary>
  public static string CompanyName(string s){return string.Join(" ",Regex.Split((s??"").ToLowerInvariant(),@"[^\p{L}\p{Nd}]+").Where(x=>x!=""));}
  public static bool BillingMatch(BillingParty a,BillingParty b)
  {
   // Matches when a's non-empty ico equals b's by Store.Same, or when both normalised company
   // names are equal by Store.Same, a's being non-empty.
   return a!=null&&b!=null&&((a.ico!=""&&Store.Same(a.ico,b.ico))||(CompanyName(a.name)!=""&&Store.Same(CompanyName(a.name),CompanyName(b.name))));
  }
  /// <summary>
  /// The four mechanic bits of a selection, as SetMechanics stores them.
  /// </summary>
  public static int MechanicsSent(int mask){return mask&(LoanMechanic|ExpenseMechanic|PaymentMechanic|BudgetMechanic);}
  /// <summary>
  /// Tracking expenses separately matters only with both loans and shared expenses (see LinkExpenses).
  /// </summary>
  public static bool SeparateMeaning(int mask){return (mask&(LoanMechanic|ExpenseMechanic))==(LoanMechanic|ExpenseMechanic);}
 }
}
