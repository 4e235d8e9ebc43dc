/*
 * Builds the overview screen for the current project P out of stacked bands, each added to its own
 * row of `layout`. The rows are: a hero band with the headline amount and a breakdown in row 2, a
 * tool bar in row 3, a three-column grid of metric cards in row 4, and an item grid with notes in
 * row 5. All figures come from the dictionary returned by Logic.Totals and from other Logic
 * helpers. Choices between them depend on P.mode strings and on bits of Logic.Mechanics(P).
 * FillRowsLegacy reads the `grid` and `search` fields that BuildBottomLegacy assigns, and
 * EditEntryLegacy writes its result back through Change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace GarteFen {
 public partial class MainWindow : Form {

  void BuildHero() {
   var band = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Margin = new Padding(0, 5, 0, 12) };
   band.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60)); band.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
   // Totals is read by key below: "debt", "loan", "reverse", "paid", "custom", "a", "balance" and
   // "budget".
   var t = Logic.Totals(P);
   var hero = new RoundPanel { Dock = DockStyle.Fill, Surface = Color.FromArgb(21, 42, 80), BorderColor = Color.FromArgb(21, 42, 80), Margin = new Padding(0, 0, 14, 0), Padding = new Padding(28, 18, 22, 18) };
   band.Controls.Add(hero, 0, 0);
   var inner = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = Color.Transparent };
   foreach (int h in new[] { 26, 70, 30, 28 }) inner.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
   hero.Controls.Add(inner);
   // The first matching test wins: payments-only, then budget-only, then custom mechanics with bit
   // 1 clear, then the "payments" and "household" modes; any other project shows its own title.
   string title = Logic.PaymentsOnly(P) ? "Celkem zaplaceno" :
    Logic.BudgetOnly(P) ? "Zůstatek rozpočtu" :
    (Logic.CustomMechanics(P) && (Logic.Mechanics(P) & 1) == 0) ? "Vzájemné vyrovnání" :
    ((P.mode == "payments" || P.mode == "household") ? "Aktuální dluh" : P.title);
   var titleLabel = L(title, 15, Color.White, true); titleLabel.Dock = DockStyle.Fill; inner.Controls.Add(titleLabel, 0, 0);
   // The sign of debt decides who is named first. A debt of 500 gives "{debtor} dluží:
   // {creditor}", -500 reverses the names, and 0 gives "Nic nezbývá k úhradě".
   long debt = t["debt"];
   var amount = L(Logic.Cash(P.currency, debt), 39, Color.White, true); amount.Dock = DockStyle.Fill; inner.Controls.Add(amount, 0, 1);
   var summary = L(Logic.PaymentsOnly(P) ? "Přehled uskutečněných plateb" :
    Logic.BudgetOnly(P) ? "Příjmy mínus výdaje" :
    debt == 0 ? "Nic nezbývá k úhradě" : ((debt > 0) ? P.debtor + " dluží: " + P.creditor : P.creditor + " dluží: " + P.debtor), 12, Color.FromArgb(223, 231, 248), false); summary.Dock = DockStyle.Fill; inner.Controls.Add(summary, 0, 2);
   // share is kept in hundredths of a percent: 5000 becomes 50 and 3333 becomes 33.33, printed
   // with the current culture's decimal separator.
   var basis = L(P.mode == "custom" ? MechanicsHint(P) :
    Logic.PaymentsOnly(P) ? "Platby se započítávají v plné výši" :
    P.mode == "personal" ? "Osobní přehled" :
    P.mode == "loan" ? "Půjčka a splátky se započítávají celé" :
    "Podíl na společných výdajích: " + (P.share / 100m).ToString("0.##") + " %", 10, Color.FromArgb(220, 229, 247), false); basis.Dock = DockStyle.Fill; inner.Controls.Add(basis, 0, 3);
   var breakdown = new RoundPanel { Dock = DockStyle.Fill, Margin = new Padding(0) };
   band.Controls.Add(breakdown, 1, 0);
   var breakdownTable = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 6 };
   breakdownTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60)); breakdownTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40)); breakdown.Controls.Add(breakdownTable);
   breakdownTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 35));
   // Bit 1 of the mechanics mask picks between the settlement heading and the debt heading
   // whenever the project is neither payments-only nor personal.
   var heading = L(Logic.PaymentsOnly(P) ? "Rozpis plateb" : P.mode=="personal" ? "Rozpis rozpočtu" : ((Logic.Mechanics(P) & 1)==0 ? "Rozpis vyrovnání" : "Rozpis dluhu"), 15, Ink, true); heading.Dock = DockStyle.Fill; breakdownTable.Controls.Add(heading, 0, 0); breakdownTable.SetColumnSpan(heading, 2);
   // Only positive amounts get an explicit "+"; zero and negative amounts are passed to Logic.Cash
   // unchanged.
   Func<long,string> withSign = n => ((n > 0) ? "+" : "") + Logic.Cash(P.currency, n);
   // The two cost-share rows split t["balance"] into the creditor's part and the remainder, so
   // they always add up to the balance. A balance of 300 with a creditor part of 120 shows +120
   // and +180.
   long creditorComponent = Logic.CreditorContribution(P);
   string[][] rows =
    Logic.PaymentsOnly(P) ? new[] { new[]{"Počet plateb", P.items.Count.ToString()}, new[]{"Zaplaceno celkem", Logic.Cash(P.currency, t["debt"])} } :
    P.mode=="custom" ? new[] {
     new[]{"Půjčky", Logic.Cash(P.currency, t["loan"])},
     new[]{"Čisté splátky", withSign(t["reverse"] - t["paid"])},
     new[]{"Vlastní platby zvlášť", Logic.Cash(P.currency, t["custom"])}
    } : P.mode=="personal" ? new[] {
     new[]{"Příjmy", Logic.Cash(P.currency, t["loan"])},
     new[]{"Výdaje", Logic.Cash(P.currency, -t["a"] - t["custom"])}
    } : new[] {
     new[]{"Půjčky", Logic.Cash(P.currency, t["loan"])},
     new[]{"Čisté úhrady", withSign(t["reverse"] - t["paid"])},
     new[]{"Podíl nákladů: " + P.creditor, withSign(creditorComponent)},
     new[]{"Podíl nákladů: " + P.debtor, withSign(t["balance"] - creditorComponent)}
    };
   string[][] visibleRows = rows;
   // An explicitly set mechanics value replaces the mode-based rows with one row per component
   // that Logic.Includes reports. Bit 8 adds the budget row.
   if (P.mechanics.HasValue && !Logic.PaymentsOnly(P)) {
    var custom = new List<string[]>();
    if (Logic.Includes(P, "loan")) custom.Add(new[]{"Půjčky", Logic.Cash(P.currency, t["loan"])});
    if (Logic.Includes(P, "paid")) custom.Add(new[]{"Čisté úhrady", withSign(t["reverse"] - t["paid"])});
    if (Logic.Includes(P, "a")) custom.Add(new[]{Logic.LinkExpenses(P) ? "Vyrovnání výdajů" : "Vyrovnání mimo dluh", withSign(t["balance"])});
    if ((Logic.Mechanics(P) & 8) != 0) custom.Add(new[]{"Zůstatek rozpočtu", Logic.Cash(P.currency, t["budget"])});
    if (Logic.Includes(P, "custom")) custom.Add(new[]{"Samostatné platby", Logic.Cash(P.currency, t["custom"])});
    visibleRows = custom.ToArray();
   }
   // Row 0 holds the heading spanning both columns, so data rows start at index 1. Each data row
   // gets a 25 % row style as it is added.
   int r = 1;
   foreach (string[] row in visibleRows) {
    breakdownTable.RowStyles.Add(new RowStyle(SizeType.Percent, 25));
    var a = L(row[0], 10, default(Color?), false); a.Dock = DockStyle.Fill;
    var v = L(row[1], 10, Ink, true); v.TextAlign = ContentAlignment.MiddleRight; v.Dock = DockStyle.Fill;
    breakdownTable.Controls.Add(a, 0, r); breakdownTable.Controls.Add(v, 1, r++);
   }
   layout.Controls.Add(band, 0, 2);
  }
  /// <summary>
  /// Lays out the project buttons in one row under a small caption and places the bar in layout row
  /// 3.
  /// </summary>
  void BuildTools() {
   var bar = new RoundPanel { Dock = DockStyle.Fill, Radius = 12, Padding = new Padding(14, 10, 14, 10), Margin = new Padding(0, 8, 0, 10) };
   var lab = L("Ovládání projektu", 9, Muted, true); lab.Dock = DockStyle.Top; lab.Height = 22;
   var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5, RowCount = 1, Margin = Padding.Empty, Padding = Padding.Empty };
   // Five columns: three fixed button columns, a 100 % spacer, and a fixed 166 px column. Mapping
   // the buttons to columns 0, 1, 2 and 4 leaves column 3 empty, which pushes the undo button to
   // the right edge.
   foreach(float width in new[] { 184f, 184f, 190f }) t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, width));
   t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 166));
   var settings=B("Upravit projekt",150,Settings,false,false); var panels=B("Funkce projektu",140,Panels,false,false); var lockButton=B("Zamknout projekt",158,ToggleLock,false,false); var undoButton=B("Vrátit změnu",134,Undo,false,false);
   // Undo stays disabled while the history is empty or while any project in the store is locked,
   // not only P.
   undoButton.Enabled=undo.Count>0 && !store.Db.projects.Any(p=>p.locked);
   settings.IconGlyph="\uE70F"; panels.IconGlyph="\uE713"; lockButton.IconGlyph="\uE72E"; undoButton.IconGlyph="\uE7A7";
   var buttons=new[]{settings,panels,lockButton,undoButton}; var columns=new[]{0,1,2,4};
   // The first three buttons get an 8 px gap on their right; the undo button gets it on its left.
   for(int i=0;i<buttons.Length;i++) { buttons[i].Dock=DockStyle.Fill; buttons[i].Margin=new Padding(i==3?8:0,0,i==3?0:8,0); t.Controls.Add(buttons[i],columns[i],0); }
   var content = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty, Padding = Padding.Empty };
   content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
   content.RowStyles.Add(new RowStyle(SizeType.Absolute, 22)); content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
   // The caption was first docked Top; it is re-docked Fill here because the content table's 22 px
   // first row now gives it its height.
   lab.Dock = DockStyle.Fill; lab.Margin = Padding.Empty; t.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
   content.Controls.Add(lab, 0, 0); content.Controls.Add(t, 0, 1); bar.Controls.Add(content);
   layout.Controls.Add(bar, 0, 3);
  }
  /// <summary>
  /// Checks in priority order: payments-only, then bit 4, then bit 1. When none applies it returns
  /// an empty string.
  /// </summary>
  static string MechanicsHint(Project p) {
   int m=Logic.Mechanics(p); if(Logic.PaymentsOnly(p)) return "Přehled uskutečněných plateb."; if((m&4)!=0) return "Samostatné platby mají vlastní součet."; if((m&1)!=0) return "Půjčka a splátky se započítávají celé."; return "";
  }
  void BuildMetrics() {
   var panels=P.panels.Where(panel=>Logic.ShowsPanel(P,panel)).ToList();
   // Cards are placed three per row, so rows is the count rounded up: 4 panels give (4+2)/3 = 2
   // rows and a height of 2*100-12 = 188. With no panels the height is clamped to 0.
   var row=new Panel(); int rows=(panels.Count+2)/3; row.Height=Math.Max(0,rows*100-12);
   // Splits the row's width into three equal slots by card index; at width 990 the Left values are
   // 0, 330 and 660. The width is at least 1.
   Action resize=()=>{int width=Math.Max(1,row.ClientSize.Width); for(int i=0;i<row.Controls.Count;i++) row.Controls[i].Left=(i%3)*(width/3);};
   row.SizeChanged+=delegate{resize();};
   foreach(var c in panels) {
    var card=new RoundPanel{Width=330,Height=88,Padding=new Padding(0),Margin=new Padding(0,0,12,0)};
    // Panel kinds are mapped to badge kinds: custom shows as paid, loan as income, a and b as
    // expense; any other kind passes through as is.
    var badge=new MetricBadge{Kind=c.kind=="custom"?"paid":c.kind=="loan"?"income":(c.kind=="a"||c.kind=="b")?"expense":c.kind,Location=new Point(8,31)};
    card.Controls.Add(badge);
    var name=L(c.title,10,Muted,false); name.AutoEllipsis=true; card.Controls.Add(name);
    // Note panels show their free text at 10 pt, not bold; every other panel shows its computed
    // amount at 20 pt in bold.
    var value=L(c.kind=="note"?c.text:Logic.Cash(P.currency,Logic.PanelValue(P,c)),c.kind=="note"?10:20,Ink,c.kind!="note"); value.AutoEllipsis=true; card.Controls.Add(value);
    if(c.kind=="custom"){value.Cursor=Cursors.Hand;value.Click+=delegate{AddEntry(c.id);};}
    Button pay=null;
    if(c.kind=="custom"){pay=B("+ Platba",94,()=>AddEntry(c.id),true,true);pay.Height=28;card.Controls.Add(pay);}
    var edit=B("⋯",30,()=>EditPanel(c.id),false,true); edit.Height=28; card.Controls.Add(edit);
    var preset=c.kind=="custom" && c.defaultAmount>0 ? L("Předvyplněno "+Logic.CashExact(P.currency,c.defaultAmount),8,Muted,false):null;
    if(preset!=null) { preset.TextAlign=ContentAlignment.MiddleRight; preset.AutoEllipsis=true; card.Controls.Add(preset); }
    Action arrange=()=>{
     // The name column leaves room for the edit button, plus the 94 px pay button on custom
     // panels. For w = 330 a custom card gives 330-(94+8+30+8) = 190 and any other card gives 292;
     // the width never drops below 40.
     int w=card.ClientSize.Width, editW=30; var gap=8; int nameW=Math.Max(40,w-(c.kind=="custom"?94+gap+editW+gap:editW+gap));
     // The value row is one 20 pt line tall: Mono draws no text in a label shorter than its line.
     name.SetBounds(18,12,nameW,20); value.SetBounds(18,26,w-36,32);
     if(preset!=null) preset.SetBounds(18,54,nameW,18);
     // Both buttons are positioned from the card's right edge, so they follow the card when it is
     // resized.
     if(pay!=null)pay.SetBounds(w-editW-gap-94,10,94,28);
     edit.SetBounds(w-editW,10,editW,28);
    };
    // Rows are 100 px apart, matching the row height above. The value label, added first, lies
    // over the pay button's lower half, so the button is brought to the front.
    card.Top=row.Controls.Count/3*100; if(pay!=null)pay.BringToFront(); card.Resize+=delegate{arrange();}; arrange(); row.Controls.Add(card);
   }
   // The metrics row shows at most two card rows (200 px) and is capped by the window height minus
   // 709, but never below 100; extra rows scroll inside ThemedScrollArea. For example, 3 rows in a
   // 900 px client area give Min(200, 191) = 191. With no panels the height is 0.
   layout.RowStyles[4].Height=Math.Min(Math.Min(rows,2)*100, Math.Max(100,main.ClientSize.Height-709));
   layout.Controls.Add(new ThemedScrollArea(row){Dock=DockStyle.Fill,Margin=Padding.Empty},0,4);
   // Runs the column layout once now, because the cards were only stacked by Top when they were
   // added.
   resize();
  }
  /// <summary>
  /// Builds layout row 5: an item grid with a search box in about 70 % of the width, and read-only
  /// notes in the rest.
  /// </summary>
  void BuildBottomLegacy(string filter) {
   var band = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Margin = new Padding(0, 12, 0, 8) };
   band.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70)); band.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
   var items = new RoundPanel { Dock = DockStyle.Fill, Padding = new Padding(18), Margin = new Padding(0, 0, 14, 0) };
   band.Controls.Add(items, 0, 0);
   var header=new Panel{Dock=DockStyle.Top,Height=44};
   var h = L("Položky", 16, Ink, true); h.Dock = DockStyle.Left; h.Width = 150; header.Controls.Add(h);
   // The search box is kept in the `search` field, and each change of its text refills the grid.
   search = new SearchText{Text=filter,BorderStyle=BorderStyle.None,Font=new Font("Segoe UI",10)};search.TextChanged+=(s,e)=>FillRows();
   var searchHost=new FieldFrame(search){Dock=DockStyle.Right,Width=240}; header.Controls.Add(searchHost);
   // The grid is read-only and does one full-row selection at a time; each row's Tag holds its
   // entry id.
   grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false, RowHeadersVisible = false, AutoGenerateColumns=false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, BackgroundColor = Color.White, BorderStyle = BorderStyle.None, CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal, GridColor = Color.FromArgb(234, 239, 246), AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, EnableHeadersVisualStyles = false, ColumnHeadersHeight=40, ColumnHeadersBorderStyle=DataGridViewHeaderBorderStyle.None, RowTemplate = { Height = 42 } };
   grid.ColumnHeadersDefaultCellStyle=new DataGridViewCellStyle{BackColor=Color.FromArgb(247,249,253),ForeColor=Muted,Font=new Font("Segoe UI",9),SelectionBackColor=Color.FromArgb(247,249,253)};
   grid.DefaultCellStyle=new DataGridViewCellStyle{BackColor=Color.White,ForeColor=Ink,SelectionBackColor=Color.FromArgb(232,238,255),SelectionForeColor=Ink,Font=new Font("Segoe UI",9),Padding=new Padding(3)};
   // The fill weights 16, 39, 26 and 19 add up to 100, so they act as percentages of the grid
   // width.
   foreach(var c in new[]{new[]{"date","Datum","16"},new[]{"description","Popis / poznámka","39"},new[]{"kind","Typ","26"},new[]{"amount","Částka","19"}})
    grid.Columns.Add(new DataGridViewTextBoxColumn{Name=c[0],HeaderText=c[1],FillWeight=int.Parse(c[2])});
   grid.Columns["amount"].DefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleRight;
   // Enter opens the editor for the current row's entry id. SuppressKeyPress stops the grid from
   // also moving the selection down a row.
   grid.KeyDown+=(s,e)=>{if(e.KeyCode==Keys.Return && grid.CurrentRow!=null){e.SuppressKeyPress=true;EditEntry(Convert.ToString(grid.CurrentRow.Tag),null,0);}};
   // The Fill grid is added before the Top header so the header keeps its 44 px and the grid takes
   // only what is left; the notes panel below uses the same order.
   items.Controls.Add(grid); items.Controls.Add(header);
   FillRows();
   var notes = new RoundPanel { Dock = DockStyle.Fill, Margin = new Padding(0), Padding = new Padding(20) };
   band.Controls.Add(notes, 1, 0);
   var noteHeading = L("Poznámky", 16, Ink, true); noteHeading.Dock = DockStyle.Top; noteHeading.Height = 34;
   var noteButton = B("Upravit poznámky", 170, EditNote, false, true); noteButton.Dock=DockStyle.Bottom;
   TextBox noteBox=new TextBox{Text=P.note,ReadOnly=true,Multiline=true,ScrollBars=ScrollBars.Vertical,BorderStyle=BorderStyle.None,BackColor=Color.White,ForeColor=Ink,Dock=DockStyle.Fill,Font=new Font("Segoe UI",10)};
   notes.Controls.Add(noteBox); notes.Controls.Add(noteHeading); notes.Controls.Add(noteButton);
   layout.Controls.Add(band, 0, 5);
  }
  /// <summary>
  /// In personal mode any kind other than loan, a or paid gets the last label. In other modes "a"
  /// is labelled with the creditor and every unlisted kind with the debtor.
  /// </summary>
  string KindNameLegacy(string kind) {
   if (P.mode=="personal") return kind=="loan" ? "Příjem" : kind=="a" ? "Výdaj" : kind=="paid" ? "Úprava závazku" : "Jiný výdaj";
   return kind=="loan" ? "Půjčka" : kind=="paid" ? "Splátka" : kind=="a" ? P.creditor + " platil/a" : P.debtor + " platil/a";
  }
  void FillRowsLegacy() {
   // Nothing to fill until BuildBottomLegacy has created the grid.
   if (grid == null) return;
   grid.Rows.Clear();
   // An empty query matches every item, since every string contains "".
   string q = (search == null ? "" : search.Text).ToLowerInvariant();
   // Dates are stored as yyyy-MM-dd text, so sorting the strings in descending order puts the
   // newest entries first.
   foreach (var it in P.items.OrderByDescending(x => x.date)) {
    // The search covers the description, category, note and the stored date text, all lower-cased
    // like the query.
    string text = (it.description + " " + it.category + " " + it.note + " " + it.date).ToLowerInvariant();
    if (!text.Contains(q)) continue;
    // ParseExact requires the stored yyyy-MM-dd form and throws on anything else. The grid shows
    // the date day-first without leading zeros.
    int r = grid.Rows.Add(DateTime.ParseExact(it.date, "yyyy-MM-dd", CultureInfo.InvariantCulture).ToString("d.M.yyyy"),
     it.description + (string.IsNullOrWhiteSpace(it.note) ? "" : " · " + it.note), KindName(it.kind), Logic.Cash(P.currency, it.amount));
    grid.Rows[r].Tag = it.id;
    // Payments are shown in green; every other kind is shown in Blue.
    grid.Rows[r].Cells["kind"].Style.ForeColor = it.kind == "paid" ? Color.FromArgb(23, 120, 80) : Blue;
    grid.Rows[r].Cells["description"].ToolTipText = it.category + "\r\n" + it.note;
   }
  }
  void EditEntryLegacy(string entryId) {
   // A locked project only shows a message; nothing is edited.
   if (P.locked) { MessageBox.Show(this, "Projekt je zamknutý. Nejprve jej odemkněte."); return; }
   // A null id starts a new entry. Otherwise the id must exist in P.items, or First throws.
   Entry e = entryId == null ? new Entry() : P.items.First(x => x.id == entryId);
   using (var d = new EditDialog(entryId == null ? "Přidat položku" : "Upravit položku", 540)) {
    var date = d.DateField("Datum", e.date);
    string[] kinds = P.mode=="personal" ? new[] { "loan", "a" } : P.mode=="household" ? new[] { "a", "b", "paid" } : new[] { "loan", "paid", "a", "b" };
    // The entry's current kind is appended when the mode does not list it, so editing can keep it.
    if (!kinds.Contains(e.kind)) kinds = kinds.Concat(new[] { e.kind }).ToArray();
    string kind = d.Choice("Druh položky", kinds.Select(KindName).ToArray(), Array.IndexOf(kinds, e.kind), false).Text;
    // A zero amount is shown as an empty field rather than as a number.
    var money = d.TextField("Částka v " + Logic.CurrencyUnit(P.currency), e.amount == 0 ? "" : Logic.DecimalText(e.amount));
    var desc = d.TextField("Popis", e.description);
    var cat = d.TextField("Kategorie", e.category); var note = d.TextField("Poznámka", e.note, true);
    d.Info("Dvojklik na řádek otevře jeho úpravu. Splátka snižuje dluh vždy v plné výši.");
    if (entryId != null) d.DeleteButton("Smazat položku");
    // The dialog's validator throws ArgumentException with the message to show: the amount must
    // parse through Logic.Money and the description must not be blank.
    d.Validator = () => {
     try { Logic.Money(money.Text); } catch { throw new ArgumentException("Částka je prázdná nebo není platné číslo."); }
     if (desc.Text.Trim() == "") throw new ArgumentException("Popis nesmí být prázdný.");
     return true;
    };
    if (d.ShowDialog(this) != DialogResult.OK) return;
    // An edited entry is removed by id and then re-added, so it moves to the end of the item list.
    // A new entry gets a fresh 32-hex-digit id. The else covers only the id assignment; the date
    // line runs for both cases.
    Change(q => {
     if (entryId != null) q.projects.First(x => x.id == P.id).items.RemoveAll(x => x.id == entryId);
     else e.id = Guid.NewGuid().ToString("N"); e.date = date.Value.ToString("yyyy-MM-dd");
     // Maps the chosen display name back to its kind by its position in the list of display names;
     // the first match wins.
     e.kind = kinds[Array.IndexOf(kinds.Select(KindName).ToArray(), kind)];
     e.amount = Logic.Money(money.Text);
     e.description = desc.Text.Trim(); e.category = cat.Text.Trim(); e.note = note.Text.Trim();
     // The entry is added to the project found in q by P.id, not directly to P.
     q.projects.First(x => x.id == P.id).items.Add(e);
    });
   }
  }
  /// <summary>
  /// Opening a new project is left entirely to the creation wizard.
  /// </summary>
  void NewProject() {
   CreateProjectWizard();
  }
 }
}
