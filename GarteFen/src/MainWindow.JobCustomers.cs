/*
 * Draws the jobs workspace: either an overview of all customers or one customer's page, each with
 * per-currency metric cards, action buttons and a list below. It also holds the dialogs for item
 * presets and the customer directory. The jobCustomerId and workspace fields decide which page
 * RenderJobs draws. Buttons change those fields and call RefreshAll to redraw, so every page is
 * rebuilt from scratch. Edits go through SaveJobs with a delegate that changes the workspace copy
 * passed to it, so objects read for display are used only to find their counterparts by id or
 * name.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.IO.Compression;
using System.Net.Http;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Linq;

namespace GarteFen
{
public partial class MainWindow : Form {
  /// <summary>
  /// The overview is drawn when jobCustomerId is null or matches no customer. Otherwise that
  /// customer's page is drawn. The back action either returns to the overview workspace or clears
  /// the selected customer.
  /// </summary>
  void RenderJobs() {
    var jobs = ActiveJobs;
    var customer = jobs.customers.FirstOrDefault(c => c.id == jobCustomerId);
    // The rate is 0 without a customer, and the subtitle shows it only when it is positive.
    var rate = customer == null ? 0 : JobHourlyRate(customer);
    var d = PageBase(customer == null ? jobs.title : customer.name, customer == null ? (ProjectJobs ? "Fakturace · " : "") + "Zákazníci, odvedená práce a přijaté úhrady" : jobs.title + "  /  Zákazník" + (rate > 0 ? "  ·  " + Logic.CashExact(rate) + "/h" : ""), customer == null ? (ProjectJobs ? null : "← Přehled") : "← Zákazníci", () => { if (customer == null) workspace = "overview"; else jobCustomerId = null; RefreshAll(); });
    if (customer == null) { var header=d.GetControlFromPosition(0,0); var title=header.Controls.OfType<Label>().First(); AddProjectHeadingIcon(header, title, "\uE8A5", Theme.Dark ? Color.FromArgb(139,180,255) : Color.FromArgb(31,92,193)); }
    var body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin=Padding.Empty };
    // The metrics row starts at 108 pixels and grows by 108 for each extra currency. The actions
    // row starts at 58 and is resized by the Layout handler at the end. The list takes the
    // remaining height.
    body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); body.RowStyles.Add(new RowStyle(SizeType.Absolute, 108)); body.RowStyles.Add(new RowStyle(SizeType.Absolute, 58)); body.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
    d.Controls.Add(body, 0, 1);
    // The overview pools the lines of every customer, while a customer page uses only that
    // customer's lines.
    var visible = (customer == null ? jobs.customers.SelectMany(c => c.lines) : customer.lines).ToArray();
    // Each currency found in these lines gets one row of four cards. With no lines, the metrics
    // panel stays empty.
    var units = JobTotals.Currencies(visible);
    var metrics = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, Margin=Padding.Empty };
    for (int i=0;i<4;i++) metrics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,25));
    foreach (var unit in units) {
      var totals = new JobTotals(visible.Where(x=>x.currency==unit));
      // In the overview the balance is summed per customer, not taken from the pooled totals, and
      // each customer counts at zero at least, so one customer's overpayment does not hide another's debt.
      var balance = customer == null ? jobs.customers.Sum(c=>Math.Max(0L, new JobTotals(c.lines.Where(x=>x.currency==unit)).Balance)) : totals.Balance;
      // Each loop pass adds exactly four cards, so the control count divided by four is the row to
      // fill. For the second currency, 4 / 4 gives row 1, adds a row and raises the body row to
      // 216.
      int row = metrics.Controls.Count / 4;
      if (row > 0) { metrics.RowCount += 1; body.RowStyles[0].Height += 108; }
      // Rows share the height equally, so two currencies get 50% each.
      metrics.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / units.Length));
      // Without tax the card shows the gross total, and with tax it shows the net amount before
      // VAT.
      var total = totals.tax == 0 ? "Celkem " + Logic.CashExact(unit, totals.gross) : Logic.CashExact(unit, totals.net) + " bez DPH celkem";
      // A negative balance is shown as its absolute value under "Přeplatek", so -500 shows 500. In
      // the overview each customer's share is at least zero, so this label can appear only on a
      // customer page.
      metrics.Controls.Add(JobMetric(balance < 0 ? "Přeplatek":"Zbývá uhradit", Logic.CashExact(unit, Math.Abs(balance)), total, true), 0, row);
      metrics.Controls.Add(JobMetric("Práce", Logic.CashExact(unit, totals.work), JobClock.Display(totals.minutes), false),1,row);
      metrics.Controls.Add(JobMetric("Materiál a služby", Logic.CashExact(unit, totals.material), "", false),2,row);
      metrics.Controls.Add(JobMetric("Uhrazeno", Logic.CashExact(unit, totals.paid), "Přijaté platby", false),3,row);
    }
    body.Controls.Add(metrics, 0, 0);
    var actions = new FlowLayoutPanel{ Dock=DockStyle.Fill, WrapContents=true, Padding=new Padding(0,6,0,0), Margin=Padding.Empty };
    body.Controls.Add(actions, 0, 1);
    if (customer == null) {
      if (ProjectJobs) {
        actions.Controls.Add(B("+ Nová položka",140,()=>NewJobOverviewEntry(),true));
        actions.Controls.Add(B("+ Nový zákazník / adresář",218,()=>OpenJobDirectory(false)));
        actions.Controls.Add(B("Předvolby položek",145,()=>OpenJobPresets()));
        actions.Controls.Add(B("Nastavení dodavatele",162,()=>EditBillingSupplier()));
        var edit=B("Upravit název",136,()=>EditJobsProject());edit.IconGlyph="\uE70F";actions.Controls.Add(edit);
        // The body gets tab index 0 and the header 1, so keyboard focus reaches the page body
        // before the header buttons.
        var header=d.GetControlFromPosition(0,0); header.TabIndex=1; body.TabIndex=0;
        // Right-to-left flow puts the first added button, the lock, at the far right of the
        // header.
        var projectActions=new FlowLayoutPanel{Size=new Size(332,50),Dock=DockStyle.Right,FlowDirection=FlowDirection.RightToLeft,WrapContents=false,Padding=new Padding(0,8,0,0)};
        var lockProject=B("Zamknout projekt",184,()=>ToggleLock());lockProject.IconGlyph="\uE72E";projectActions.Controls.Add(lockProject);
        projectActions.Controls.Add(B(P.pinned?"★ Odepnout":"☆ Připnout",128,()=>TogglePinned()));
        header.Controls.Add(projectActions); projectActions.BringToFront();
        var title=header.Controls.OfType<Label>().First(); title.AutoEllipsis=true;
        // The title is capped to the header width minus the action panel and 28 pixels, with a
        // minimum of 120. An 800-pixel header gives 800 - 332 - 28 = 440. This is rerun on every
        // header resize so the ellipsis follows the free space.
        Action fitTitle=()=>{title.MaximumSize=new Size(Math.Max(120,header.ClientSize.Width-projectActions.Width-28),0);title.Width=title.MaximumSize.Width;};
        header.Resize+=(sender,e)=>fitTitle(); fitTitle();
      } else { actions.Controls.Add(B("+ Nový zákazník",166,()=>EditJobCustomer(null,null),true)); actions.Controls.Add(B("Nastavit přehled",174,()=>ConfigureJobs())); }
      RenderJobCustomers(body, jobs);
    } else {
      // The invoices button shows the count of the customer's invoices and appears only in project
      // mode.
      actions.Controls.Add(B("+ Přidat položku",156,()=>EditJobLine(customer,null,false),true)); var editCustomer=B("Upravit zákazníka",163,()=>EditJobCustomer(customer,null));editCustomer.IconGlyph="\uE70F"; actions.Controls.Add(editCustomer);
      if(ProjectJobs)actions.Controls.Add(B("Faktury ("+customer.invoices.Count+")",120,()=>OpenInvoices(customer)));
      RenderJobLines(body, customer);
    }
    // When the buttons wrap, the panel is stretched to its parent's width and to its preferred
    // height plus one, at least 56. The body row is then set to that height, so a second line of
    // buttons gets room instead of being clipped.
    actions.Layout += (sender,e)=>{ if(sender is FlowLayoutPanel panel&&panel.Parent is TableLayoutPanel parent){ panel.Size=new Size(parent.ClientSize.Width,Math.Max(56,panel.PreferredSize.Height+1)); parent.RowStyles[parent.GetRow(panel)].Height=panel.Height; parent.PerformLayout(); } };

    main.ResumeLayout(true);
  }
  /// <summary>
  /// A highlighted card uses the hero surface and white text. The three labels are added in reverse
  /// because WinForms docks the last-added control first. This keeps the heading on top, the amount
  /// under it, and lets the detail fill the rest.
  /// </summary>
  RoundPanel JobMetric(string title, string amount, string detail, bool highlight) {
    var panel=new RoundPanel{Dock=DockStyle.Fill,Radius=16,Padding=new Padding(17,11,17,11),Margin=new Padding(0,0,10,4)};
    if(highlight){panel.Surface=Theme.Hero;panel.BorderColor=Theme.Hero;}
    var heading=L(title,10,highlight?Color.White:Muted,true);heading.Dock=DockStyle.Top;heading.Height=23;
    var value=L(amount,19,highlight?Color.White:Ink,true);value.Dock=DockStyle.Top;value.Height=38;value.AutoEllipsis=true;
    var extra=L(detail,9,highlight?Color.White:Muted,false);extra.Dock=DockStyle.Fill;extra.AutoEllipsis=true;
    panel.Controls.Add(extra);panel.Controls.Add(value);panel.Controls.Add(heading);return panel;
  }
  /// <summary>
  /// The list auto-sizes inside a scroll area placed in the body's last row. In project mode the
  /// per-customer rows are skipped, and the pinned grid and the invoice register are shown instead.
  /// </summary>
  void RenderJobCustomers(TableLayoutPanel body, JobsWorkspace jobs) {
    var list = new TableLayoutPanel { AutoSize=true, AutoSizeMode=AutoSizeMode.GrowAndShrink, ColumnCount=1, Padding=new Padding(0,4,10,0) }; list.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
    // Only customers not marked invoiceOnly are counted. The empty hint appears only when there
    // are no customers at all.
    var customerCount = jobs.customers.Count(c => !c.invoiceOnly);
    if (customerCount == 0 && jobs.customers.Count == 0) {
      var empty = L("Založ prvního zákazníka z lišty nad přehledem.", 10, Muted, false); empty.Dock = DockStyle.Fill;
      list.RowCount = 1; list.RowStyles.Add(new RowStyle(SizeType.Absolute, 43));
      list.Controls.Add(empty, 0, 0);
    }
    if (ProjectJobs && customerCount > 0) AddPinnedCustomers(list, jobs);
    // Customers are sorted by name, case-insensitively by current culture. Each gets a fixed
    // 90-pixel row.
    if(!ProjectJobs)foreach (var c in jobs.customers.OrderBy(x=>x.name,StringComparer.CurrentCultureIgnoreCase)) {
      var totals = new JobTotals(c.lines);
      var balance=JobBalanceLabel(c);
      var detail = balance + "  ·  " + JobClock.Display(totals.minutes) + " práce";
      if(ProjectJobs&&c.invoices.Count>0)detail+="  ·  Faktury: "+c.invoices.Count;
      var row = ProfileRow(c.name,detail,"Otevřít zákazníka",()=>OpenJobCustomer(c));
      row.Dock=DockStyle.Fill;
      // The row count is raised first so the new row's index is RowCount - 1.
      list.RowCount++; int rowIndex=list.RowCount-1;
      list.RowStyles.Add(new RowStyle(SizeType.Absolute, 90));
      list.Controls.Add(row,0,rowIndex);
    }
    if(ProjectJobs)AddInvoiceRegister(list,jobs);
    body.Controls.Add(new ThemedScrollArea(list){Dock=DockStyle.Fill,Margin=Padding.Empty}, 0,2);
  }
  /// <summary>
  /// Adds a heading, then either a hint when nothing is pinned or a three-column grid of buttons.
  /// </summary>
  void AddPinnedCustomers(TableLayoutPanel list, JobsWorkspace jobs) {
    var pinned=jobs.PinnedCustomers();
    var heading=L("Rychlý přístup",14,Ink,true);heading.Dock=DockStyle.Fill;
    list.RowCount++;list.RowStyles.Add(new RowStyle(SizeType.Absolute,38));list.Controls.Add(heading,0,list.RowCount-1);
    if(pinned.Length==0){
      var hint=L("Zákazníky připneš přímo v adresáři nebo při jejich založení.",10,Muted,false);hint.Dock=DockStyle.Fill;
      list.RowCount++;list.RowStyles.Add(new RowStyle(SizeType.Absolute,43));list.Controls.Add(hint,0,list.RowCount-1);return;
    }
    // The row count rounds up, so 4 pinned customers need (4 + 2) / 3 = 2 rows. The list row is
    // later sized to rows × 45 plus the grid's 6-pixel top margin.
    int rows=(pinned.Length+2)/3;var grid=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3,RowCount=rows,Margin=new Padding(0,6,0,0)};
    for(int i=0;i<3;i++)grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,33.333332f));
    for(int i=0;i<rows;i++)grid.RowStyles.Add(new RowStyle(SizeType.Absolute,45));
    // The drag payload is the store root, the project id and the customer id joined with '|'. A
    // drop is accepted only if its payload starts with this scope, so only drags from the same
    // store and project reorder. The tooltip is disposed together with the grid.
    const string format="GarteFen.PinnedCustomer";string scope=store.Root+"|"+P.id+"|";var tooltip=new ToolTip();
    grid.Disposed+=(sender,e)=>tooltip.Dispose();
    for(int i=0;i<pinned.Length;i++){
      // open is set only when at least two customers are pinned, and the handlers that use it are
      // attached only in that case.
      var c=pinned[i]; PinnedButton open=null; Action<PinnedButton> drag=dragged=>dragged.DoDragDrop(new DataObject(format,scope+c.id),DragDropEffects.Move);
      // Removes the scope prefix, leaving the dragged customer's id, or returns null if the data
      // has no payload in this format.
      Func<IDataObject,string> source=data=>{var scoped=data.GetData(format) as string;return scoped==null?null:scoped.Substring(scope.Length);};
      var button=new PinnedButton{Text=c.name,AllowDrop=pinned.Length>1};
      button.Click+=(sender,e)=>OpenJobCustomer(c);button.IconGlyph="\uE77B";
      button.AccessibleName="Otevřít zákazníka "+c.name;
      // Every column except the third gets a 10-pixel right gap, so the last column ends flush.
      button.Dock=DockStyle.Fill;button.Margin=new Padding(0,0,(i%3)==2?0:10,6);
      // A single pinned button neither accepts drops nor starts drags, since reordering needs at
      // least two.
      if(pinned.Length>1){
        open=button;
        tooltip.SetToolTip(button,"Klikni pro otevření. Přetažením změníš pořadí.");
        button.StartDrag=drag;
        button.DragEnter+=(sender,e)=>{e.Effect=e.Data.GetDataPresent(format)?DragDropEffects.Move:DragDropEffects.None;};
        button.DragLeave+=(sender,e)=>open.BackColor=Theme.Surface;
        // The highlight is reset before the scope check, so a drop that is refused also clears it.
        button.DragDrop+=(sender,e)=>{open.BackColor=Theme.Surface;string scoped=e.Data.GetData(format) as string;
          // The dragged id and this button's customer id are passed on; the move itself runs later
          // on the UI thread.
          if(scoped==null||!scoped.StartsWith(scope))return;SchedulePinnedCustomerMove(source(e.Data),c.id);};
      }
      grid.Controls.Add(button,i%3,i/3);
    }
    list.RowCount++;
    list.RowStyles.Add(new RowStyle(SizeType.Absolute,rows*45+6));
    list.Controls.Add(grid,0,list.RowCount-1);
  }
  /// <summary>
  /// Only currencies with a nonzero balance are listed, so a customer whose balances are all zero,
  /// or who has no lines, reads "Vyrovnáno". For example, CZK 1200 owed and EUR 50 overpaid gives
  /// "K úhradě" with the formatted 1200, then " · ", then "Přeplatek" with the formatted 50.
  /// </summary>
  static string JobBalanceLabel(JobCustomer customer) {
    var totals=JobTotals.Currencies(customer.lines).Select(unit=>new{unit,amount=new JobTotals(customer.lines.Where(x=>x.currency==unit)).Balance}).Where(x=>x.amount!=0).ToArray();
    if (totals.Length==0) return "Vyrovnáno";return string.Join(" · ",totals.Select(x=>(x.amount<0?"Přeplatek ":"K úhradě ")+Logic.CashExact(x.unit,Math.Abs(x.amount))));
  }
  /// <summary>
  /// Selecting a customer only sets the id; RefreshAll then makes RenderJobs draw that customer's
  /// page.
  /// </summary>
  void OpenJobCustomer(JobCustomer customer) { jobCustomerId = customer.id; RefreshAll(); }
  /// <summary>The part of an e-mail address before '@'.</summary>
  static string LocalName(string email) { int at=email.IndexOf('@'); return at<0?email:email.Substring(0,at); }
  /// <summary>Reorders pinned customers after the drop event has finished.</summary>
  void SchedulePinnedCustomerMove(string sourceId, string targetId) { BeginInvoke((Action)(()=>Safe(()=>SaveJobs(j=>j.MovePinnedCustomer(sourceId,targetId))))); }
  /// <summary>
  /// The dialog only records a choice: either the create flag or the picked preset. The editor is
  /// opened after this dialog is disposed.
  /// </summary>
  void OpenJobPresets() {
    var presets=ActiveJobs.presets.OrderBy(p=>p.name,StringComparer.CurrentCultureIgnoreCase).ToArray();JobPreset selected=null;bool create=false;
    using(var d=new EditDialog("Předvolby položek",565)){var accept=(Control)d.AcceptButton;var createButton=B("+ Nová předvolba",152,delegate(){create=true;d.DialogResult=DialogResult.OK;},presets.Length==0);accept.Parent.Controls.Add(createButton);
      // With no presets the accept button is hidden, so only the create button can close the
      // dialog with OK.
      if(presets.Length==0){d.Info("Zatím tu nejsou žádné předvolby. Přidej první pro opakované zápisy.");accept.Visible=false;}
      else{var picker=d.Choice("Uložená předvolba",presets.Select(p=>p.name).ToArray(),0);var info=d.Info("");Action update=()=>{var p=presets[picker.SelectedIndex];string summary=JobTotals.LineSummary(new JobLine{kind=p.kind,price=p.price,vat=p.vat,currency=p.currency});info.Text=JobKindNames[Math.Max(0,Array.IndexOf(JobKinds,p.kind))]+" · "+summary+(p.roundToCrown?" · zaokrouhlí se":"");};picker.SelectedIndexChanged+=(sender,e)=>update();update();accept.Text="Upravit";d.Validator=()=>{selected=presets[picker.SelectedIndex];return true;};}
      d.FitContentToScreen();
      // Nothing happens if the dialog is cancelled, or if it closed with OK but neither create nor
      // a selection was set.
      if(d.ShowDialog(this)!=DialogResult.OK||(!create&&selected==null))return;
    }
    EditJobPreset(create?null:selected);
  }
  void EditJobPreset(JobPreset preset) {
    // A new preset starts as material. Its VAT is the billing default only in project mode for a
    // VAT payer, and 0 otherwise.
    bool create=preset==null;var p=preset??new JobPreset{kind="material",vat=ProjectJobs&&store.Db.billing.vatPayer?store.Db.billing.defaultVat:0};
    using(var d=new EditDialog(create?"Nová předvolba":"Upravit předvolbu",565)){
      var name=d.TextField("Název předvolby",p.name);name.MaxLength=180;
      // Only the first three kinds are offered, matching the three entries in priceLabels by
      // index.
      var pricedKinds=JobKindNames.Take(3).ToArray();
      var kind=d.Choice("Typ položky",pricedKinds,Array.IndexOf(JobKinds,p.kind));
      // A new preset starts with no currency picked, and the validator rejects that until the user
      // picks one.
      var currency=d.Choice("Měna předvolby",new[]{"CZK","EUR"},create?-1:p.currency=="EUR"?1:0,true);
      var price=d.TextField("Cena",create?"":Logic.DecimalText(p.price));
      var vat=d.TextField("DPH (%, volitelné)",p.vat==0?"":p.vat.ToString("0.##"));
      var rounding=d.Check("Zaokrouhlit výslednou cenu na celé jednotky měny",p.roundToCrown);
      var priceLabels=new[]{"Hodinová sazba bez DPH","Částka","Cena za jednotku"};
      var priceLabel=price.Parent==null?null:price.Parent.Controls.OfType<Label>().FirstOrDefault(x=>x.Text=="Cena");
      // VAT follows the billing VAT-payer setting in project mode, and is allowed only for CZK
      // outside it. Disabling it also clears the field. The rounding box is shown only for EUR.
      Action update=delegate(){bool eur=currency.SelectedIndex==1;int index=Math.Max(0,kind.SelectedIndex);
       vat.Enabled=ProjectJobs?store.Db.billing.vatPayer:!eur;if(!vat.Enabled)vat.Text="";
       rounding.Visible=eur;rounding.Enabled=eur;
       d.SetFieldLabel(price,priceLabels[index]);};
      currency.SelectedIndexChanged+=(sender,e)=>update();kind.SelectedIndexChanged+=(sender,e)=>update();update();
      // The name must be valid, a kind and a currency must be picked, and the price must parse to
      // zero or more.
      d.Validator=()=>Logic.Valid(name.Text)&&kind.SelectedIndex>=0&&currency.SelectedIndex>=0&&Logic.Amount(price.Text)>=0;
      d.FitContentToScreen();
      if(d.ShowDialog(this)==DialogResult.OK)SaveJobs(delegate(JobsWorkspace j){
        // An existing preset is edited in the copy being saved, found by its unchanged name.
        if(!create)p=j.presets.First(x=>x.name==preset.name);
        p.name=name.Text.Trim();p.kind=JobKinds[kind.SelectedIndex];p.currency=currency.SelectedIndex==1?"EUR":"CZK";
        // Rounding is saved only for EUR, so a box left checked before switching to CZK is
        // dropped.
        p.price=Logic.Amount(price.Text);p.vat=Logic.Number(vat.Text);p.roundToCrown=p.currency=="EUR"&&rounding.Checked;
        if(create)j.presets.Add(p);
      },null);
    }
  }
  /// <summary>
  /// The grid lists customers, then in project mode billing contacts that are not yet customers,
  /// filtered by the search text. The outcome either opens an existing customer or opens the
  /// customer editor with a contact, which may be null for a blank record. With addItem, the line
  /// editor follows for the current customer unless it is invoiceOnly.
  /// </summary>
  void OpenJobDirectory(bool addItem=false) {
    JobCustomer selected=null;BillingContact selectedContact=null;
    using (var d = new EditDialog("Nový zákazník / adresář", 720)){
      var search=d.TextField("Hledat podle jména nebo firmy","");
      var grid=new ThemedGrid{ReadOnly=true,AllowUserToAddRows=false,AllowUserToResizeRows=false,RowHeadersVisible=false,MultiSelect=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,BorderStyle=BorderStyle.None,CellBorderStyle=DataGridViewCellBorderStyle.SingleHorizontal,ColumnHeadersHeight=34,ColumnHeadersBorderStyle=DataGridViewHeaderBorderStyle.None,RowTemplate={Height=36}};
      grid.Columns.Add(new DataGridViewTextBoxColumn{HeaderText="Jméno nebo firma",FillWeight=60,SortMode=DataGridViewColumnSortMode.NotSortable});
      grid.Columns.Add(new DataGridViewTextBoxColumn{HeaderText="Přehled",FillWeight=40,SortMode=DataGridViewColumnSortMode.NotSortable});
      var accept=(Control)d.AcceptButton;accept.Width=166;
      // Returns the selected row's Tag. The "Založit …" placeholder row has no Tag, so it reads as
      // a new entry made from the search text.
      Func<object> current=()=>grid.SelectedRows.Count==0?null:grid.SelectedRows[0].Tag;
      Action<string> populate=null;
      // On a contact this does nothing. On the placeholder it builds a contact from the search
      // text, splitting an e-mail into name and address, and closes with OK. On a customer it
      // toggles pinned in project mode, or invoiceOnly otherwise, saves, and redraws with the same
      // filter.
      var secondary=B("Připnout",148,()=>{var picked=current();
        var contact=picked as BillingContact;if(contact!=null)return;
        var customer=picked as JobCustomer;if(customer==null){var value=(string)search.Tag??"";selectedContact=new BillingContact{party=new BillingParty{name=value.Contains("@")?LocalName(value):value,email=value.Contains("@")?value:""}};selected=null;d.DialogResult=DialogResult.OK;return;}
        var before=ProjectJobs?customer.pinned:customer.invoiceOnly;SaveJobs(delegate(JobsWorkspace j){var item=j.customers.First(c=>c.id==customer.id);if(ProjectJobs)item.pinned=!before;else item.invoiceOnly=!before;});populate((string)search.Tag);},false);
      accept.Parent.Controls.Add(secondary);
      // Accept needs either a real row or valid search text. In project mode the secondary button
      // also needs a real row.
      Action updateActions=()=>{var item=current();accept.Enabled=item!=null||Logic.Valid((string)search.Tag??"");
        secondary.Enabled=accept.Enabled&&(!ProjectJobs||item!=null);
        if(item is BillingContact){secondary.Text="Uvolnit z adresáře";secondary.Enabled=false;}
        else if(ProjectJobs&&item is JobCustomer)secondary.Text=((JobCustomer)item).pinned?"Odepnout":"Připnout";
        else if(!ProjectJobs&&item is JobCustomer)secondary.Text=((JobCustomer)item).invoiceOnly?"Zařadit":"Pro faktury";
        else secondary.Text="Připnout";};
      // A null filter keeps the text already stored in search.Tag, so a redraw after a toggle
      // keeps the current search.
      populate=(filter)=>{grid.Rows.Clear();if(filter!=null)search.Tag=filter;string value=(string)search.Tag??"";
        // In project mode invoiceOnly customers are hidden. The second column shows the pin state
        // or the invoice role.
        foreach(var c in ActiveJobs.customers.Where(x=>(!ProjectJobs||!x.invoiceOnly)&&(value.Length==0||(x.name??"").IndexOf(value,StringComparison.CurrentCultureIgnoreCase)>=0)).OrderBy(x=>x.name,StringComparer.CurrentCultureIgnoreCase)){var r=grid.Rows.Add("","");grid.Rows[r].Tag=c;grid.Rows[r].Cells[0].Value=c.name;grid.Rows[r].Cells[1].Value=ProjectJobs?c.pinned?"Připnutý":"V adresáři":c.invoiceOnly?"Faktura bez položek":"Projekt i faktury";}
        // Contacts whose id matches an existing customer are left out, so no one appears twice.
        if(ProjectJobs)foreach(var c in store.Db.billing.contacts.Where(x=>!ActiveJobs.customers.Any(k=>k.id==x.id)&&(value.Length==0||x.party.name.IndexOf(value,StringComparison.CurrentCultureIgnoreCase)>=0)).OrderBy(x=>x.party.name,StringComparer.CurrentCultureIgnoreCase)){var r=grid.Rows.Add("","");grid.Rows[r].Tag=c;grid.Rows[r].Cells[0].Value=c.party.name;grid.Rows[r].Cells[1].Value="Z adresáře";}
        // With no matches a single untagged placeholder row offers to create the searched name.
        // Otherwise the first row is selected.
        if(grid.Rows.Count==0){var label=String.IsNullOrWhiteSpace(value)?"Vymysli název zákazníka":value;var r=grid.Rows.Add("","");grid.Rows[r].Cells[0].Value="Založit "+label;grid.Rows[r].Cells[1].Value="Nový záznam";}else grid.Rows[0].Selected=true;updateActions();};
      grid.SelectionChanged+=(sender,e)=>updateActions();populate(null);
      // The filter uses the trimmed text.
      search.TextChanged+=(sender,e)=>{d.DialogResult=DialogResult.None;populate(search.Text.Trim());};
      // Clearing both results makes the customer editor open a blank record.
      var addButton=B("+ Přidat nového zákazníka",220,()=>{selected=null;selectedContact=null;d.DialogResult=DialogResult.OK;});
      var actions=new FlowLayoutPanel{WrapContents=false};actions.Controls.Add(addButton);
      d.AddExtra("",actions,43);((Control)d.CancelButton).Text="Zavřít";
      // The grid height is a 34-pixel header plus the row count clamped to 3–9 rows of 36. For
      // example, 12 rows give 34 + 9 × 36 = 358, and 1 row gives 34 + 3 × 36 = 142.
      d.AddExtra("",new GridScrollHost(grid),34+Math.Min(9,Math.Max(3,grid.Rows.Count))*36);
      // A tagged row wins. Otherwise the search text must be valid, and in project mode it becomes
      // a new contact. Outside project mode selectedContact stays null and a blank customer is
      // opened.
      d.Validator=delegate(){var item=current();if(item!=null){selected=item as JobCustomer;selectedContact=item as BillingContact;return true;}
        string value=(string)search.Tag??"";if(!Logic.Valid(value))return false;if(ProjectJobs)selectedContact=new BillingContact{party=new BillingParty{name=value.Contains("@")?LocalName(value):value,email=value.Contains("@")?value:""}};return true;};
      grid.CellDoubleClick+=(sender,e)=>d.AcceptButton.PerformClick();
      d.FitContentToScreen();
      if(d.ShowDialog(this)!=DialogResult.OK)return;
    }
    if(selected!=null)OpenJobCustomer(selected);else EditJobCustomer(null,selectedContact);
    // This runs after the customer page or editor has updated jobCustomerId, so the new line goes
    // to that customer.
    if(addItem){var customer=ActiveJobs.customers.FirstOrDefault(c=>c.id==jobCustomerId&&!c.invoiceOnly);if(customer!=null)EditJobLine(customer,null,false);}
  }
}
}
