/*
 * Implements the main window's ledger area: project categories, project payment settings and the
 * filtered entry grid with its summary line. Category and settings dialogs are built on EditDialog
 * and write changes either through Change or through a cloned store.Db passed to store.Save. The
 * entry list flows from Logic.Ordered(P) through Passes and the search text in Filtered, then
 * FillRows sorts, formats and totals it. BuildBottom must run first, because it creates grid,
 * search and filteredSummary and wires every filter control to FillRows. Filter state lives in
 * window fields that survive rebuilds but are reset whenever the selected project changes.
 */
namespace GarteFen
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Windows.Forms;

    public partial class MainWindow: System.Windows.Forms.Form {
        /// <summary>
        /// The checks run in order, so a zero outstanding amount wins even past the due date, and
        /// an overdue invoice is reported as overdue even when partly paid. For example, a total of
        /// 1000 with 400 outstanding and a due date still ahead gives the partial-payment label.
        /// </summary>
        static string InvoiceStatus(JobInvoice invoice,long outstanding){return outstanding==0?"Uhrazeno":JobInvoice.ParseDate(invoice.due)<DateTime.Today?"Po splatnosti":outstanding<invoice.Total()?"Částečně uhrazeno":"K úhradě";}
        /// <summary>
        /// Returns an array copy, so callers enumerate a snapshot rather than the project's live
        /// list.
        /// </summary>
        public IEnumerable<string> ProjectCategories(){return P.categories.ToArray();}
        /// <summary>
        /// Returns null when the dialog is cancelled; otherwise it returns the stored category
        /// name, which may differ in case from what was typed.
        /// </summary>
        public string CreateCategoryFromEntry(System.Windows.Forms.IWin32Window owner){
            // Callers must catch this; the entry dialog's "+ Kategorie" and the categories page
            // call it without checking the lock first.
            if(P.locked)throw new Exception("Nejdřív odemkni projekt.");
            using(var edit=new EditDialog("Nová kategorie",540)){
                edit.Height=300;
                var name=edit.TextField("Název kategorie","");
                edit.Validator=()=>name.Text.Trim().Length>0;
                if(edit.ShowDialog(owner)!=System.Windows.Forms.DialogResult.OK)return null;
                var value=name.Text.Trim();
                // The duplicate check ignores case, so typing "jídlo" when "Jídlo" exists returns
                // "Jídlo" and saves nothing.
                var existing=P.categories.FirstOrDefault(c=>string.Equals(c,value,StringComparison.CurrentCultureIgnoreCase));
                if(existing!=null)return existing;
                // Adds the name to the selected project in a clone of store.Db and saves that
                // clone; no refresh happens here, so callers such as the categories page call
                // RefreshAll themselves.
                var db=Logic.Clone(store.Db);Selected(db).categories.Add(value);store.Save(db);return value;
            }
        }
        /// <summary>
        /// Adds a summary card for the project's categories to the settings dialog, with a button
        /// leading to the full categories page.
        /// </summary>
        void ProjectCategoryButton(EditDialog settings){
            var card=new RoundPanel{Dock=System.Windows.Forms.DockStyle.Fill,Padding=new System.Windows.Forms.Padding(16,12,16,12),Radius=12};
            var button=new NiceButton{Text="Spravovat",Width=115,Height=36};
            var title=new System.Windows.Forms.Label{Text="Kategorie",AutoSize=false,Font=new Font(settings.Font,FontStyle.Bold),ForeColor=Theme.Ink,TextAlign=System.Drawing.ContentAlignment.MiddleLeft};
            var detail=new System.Windows.Forms.Label{AutoSize=false,ForeColor=Theme.Muted,TextAlign=System.Drawing.ContentAlignment.MiddleLeft};
            // Shows at most three names sorted case-insensitively, plus a trailing note when there
            // are more than three; update is called only once, when the card is built.
            Action update=()=>detail.Text=P.categories.Count==0?"Zatím bez kategorií":string.Join(", ",P.categories.OrderBy(c=>c,StringComparer.CurrentCultureIgnoreCase).Take(3))+(P.categories.Count>3?" a další…":"");
            update();
            card.Controls.Add(title);card.Controls.Add(detail);card.Controls.Add(button);
            // Keeps the button right-aligned and vertically centred inside the padding; for a
            // client height of 76 its top is (76-36-24)/2+12 = 20. Title and detail take the
            // remaining width minus a 24-pixel gap.
            card.Layout+=(s,e)=>{button.Left=card.ClientSize.Width-card.Padding.Right-button.Width;button.Top=(card.ClientSize.Height-button.Height-card.Padding.Vertical)/2+card.Padding.Top;title.SetBounds(card.Padding.Left,0,card.ClientSize.Width-card.Padding.Horizontal-button.Width-24,24);detail.SetBounds(card.Padding.Left,24,card.ClientSize.Width-card.Padding.Horizontal-button.Width-24,card.ClientSize.Height-card.Padding.Vertical-24);};
            // "Spravovat" leaves the dialog unsaved and opens the categories page, where
            // categories are created, renamed and removed.
            button.Click+=(s,e)=>{settings.DialogResult=System.Windows.Forms.DialogResult.Cancel;BeginInvoke((Action)OpenCategories);};settings.AddExtra("",card,76);
        }
        /// <summary>
        /// Switches the workspace to the categories page and rebuilds the window through
        /// RefreshAll.
        /// </summary>
        void OpenCategories(){workspace="categories";RefreshAll();}
        void RenderCategories(){
            // The page's second row holds a panel with the add button on top and a scrolling list
            // below.
            var page=PageBase("Kategorie projektu",P.name+" · kategorie jednou vytvoříš a u plateb je vybíráš.","← Přehled",null);var content=new System.Windows.Forms.Panel{Dock=System.Windows.Forms.DockStyle.Fill};page.Controls.Add(content,0,1);
            var add=B("+ Nová kategorie",190,()=>{if(CreateCategoryFromEntry(this)!=null)RefreshAll();},true,true);add.Dock=System.Windows.Forms.DockStyle.Top;add.Height=42;
            var list=new System.Windows.Forms.TableLayoutPanel{Dock=System.Windows.Forms.DockStyle.Top,AutoSize=true,ColumnCount=1,Padding=new System.Windows.Forms.Padding(0,12,14,0)};
            list.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent,100));
            var scrollArea=new ThemedScrollArea(list){Dock=System.Windows.Forms.DockStyle.Fill};
            // The Fill scroll area is added before the Top button, so WinForms docks the button
            // first along the top edge and the scroll area fills what remains.
            content.Controls.Add(scrollArea);content.Controls.Add(add);
            foreach(var value in P.categories.OrderBy(x=>x,StringComparer.CurrentCultureIgnoreCase)){
                // Counts items whose category matches ignoring case, the same comparison Passes
                // uses for the category filter.
                var used=P.items.Count(i=>string.Equals(i.category,value,StringComparison.CurrentCultureIgnoreCase));
                var card=new RoundPanel{Dock=System.Windows.Forms.DockStyle.Fill,Padding=new System.Windows.Forms.Padding(18,12,18,12),Margin=new System.Windows.Forms.Padding(0,0,0,10),Radius=12};
                var buttons=new System.Windows.Forms.FlowLayoutPanel{Dock=System.Windows.Forms.DockStyle.Right,Width=250,WrapContents=false};
                buttons.Controls.Add(B("Přejmenovat",120,()=>RenameCategory(value),false,true));buttons.Controls.Add(B("Odstranit",100,()=>RemoveCategory(value),false,true));
                // Picks the Czech noun form from the count: 1 gives the singular, 2 to 4 the
                // second form, and 0 or 5 and more the third, so 3 shows "3 položky" and 0 shows
                // "0 položek".
                var text=L(value+"\r\n"+(used==1?"1 položka":used>=2&&used<=4?used+" položky":used+" položek"),11,Ink,false);text.Dock=System.Windows.Forms.DockStyle.Fill;
                // Each card gets its own fixed 86-pixel row appended to the single-column table.
                card.Controls.Add(text);card.Controls.Add(buttons);list.RowCount++;list.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute,86));list.Controls.Add(card,0,list.RowCount-1);
            }
            // With no categories, a hint label takes the place of the cards.
            if(P.categories.Count==0){var label=L("Zatím nemáš žádnou kategorii. První můžeš vytvořit tady nebo přímo při zadávání platby.",12,Muted,false);label.Height=80;label.Dock=System.Windows.Forms.DockStyle.Top;list.Controls.Add(label);}main.ResumeLayout(true);
        }
        void RenameCategory(string old){
            // A locked project makes this return silently, unlike CreateCategoryFromEntry, which
            // throws.
            if(P.locked)return;
            using(var edit=new EditDialog("Přejmenovat kategorii",540)){
                edit.Height=330;
                var name=edit.TextField("Nový název",old);edit.Info("Název se změní i u všech položek v této kategorii.");
                edit.Validator=()=>name.Text.Trim().Length>0;
                if(edit.ShowDialog(this)!=System.Windows.Forms.DialogResult.OK)return;
                // Both the category list and the items are matched to the old name exactly and
                // case-sensitively, unlike the case-insensitive usage counts shown on the page.
                var value=name.Text.Trim();Change(db=>{var i=Selected(db).categories.FindIndex(c=>c==old);Selected(db).categories[i]=value;foreach(var e in Selected(db).items)if(e.category==old)e.category=value;},false);
            }
        }
        void RemoveCategory(string name){
            if(P.locked)return;
            // Nothing changes unless the user confirms with Yes.
            if(MessageBox.Show(this,"Odstranit kategorii „"+name+"“?\r\nPlatby zůstanou zachované, jen budou bez této kategorie.","Odstranit kategorii",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=System.Windows.Forms.DialogResult.Yes)return;
            // Removes every exact match from the list; items that used the name are kept but get
            // an empty category.
            Change(db=>{Selected(db).categories.RemoveAll(c=>c==name);foreach(var e in Selected(db).items)if(e.category==name)e.category="";},false);
        }

        void PaymentSettings(){
            if(P.locked)return;
            using(var edit=new EditDialog("Nastavení vlastních plateb",540)){
                edit.Height=590;
                // The default debtor name is shown as an empty field, so the user sees the
                // recipient as unset.
                var name=edit.TextField("Název projektu",P.name);var date=ProjectDateField(edit,P.mode,P.startDate);var recipient=edit.TextField("Příjemce (volitelné)",P.debtor=="Příjemce"?"":P.debtor);
                edit.Info("Projekt eviduje jen skutečně zapsané platby. Bez předpisu a bez výpočtu nedoplatku.");ProjectCategoryButton(edit);edit.DeleteButton("Smazat projekt");edit.Validator=()=>name.Text.Trim().Length>0;
                edit.ProjectDesign("Upravit projekt",P.name+" · údaje, počáteční stav a kategorie na jednom místě.");
                if(edit.ShowDialog(this)!=System.Windows.Forms.DialogResult.OK)return;
                  // The dialog's delete button closes it with OK and sets Action, so deletion is
                  // checked before any field is saved.
                  if(edit.Action=="delete"){DeleteSelectedProject();return;}
                  // An empty recipient is stored back as the default name, the reverse of how the
                  // field was filled.
                  Change(db=>{var p=Selected(db);p.name=name.Text.Trim();p.startDate=ReadProjectDate(date);p.debtor=recipient.Text.Trim()==""?"Příjemce":recipient.Text.Trim();},false);
            }
        }

        /// <summary>
        /// Refunds count as expense kinds here, so totals can subtract them from spending.
        /// </summary>
        bool IsExpense(string k)=>new[]{"a","b","refundA","refundB"}.Contains(k);
        /// <summary>
        /// Budget and custom kinds get fixed labels in every mode. In personal mode, loan reads as
        /// income, refundA as a returned expense, and any other kind as an expense. Other modes use
        /// the creditor and debtor names, and any kind not listed falls through to the debtor
        /// refund label.
        /// </summary>
        string KindName(string kind){return kind=="budgetIncome"?"Příjem":kind=="budgetExpense"?"Výdaj":kind=="budgetRefund"?"Vrácený výdaj":kind=="custom"?"Samostatná platba":P.mode=="personal"?(kind=="loan"?"Příjem":kind=="refundA"?"Vrácený výdaj":"Výdaj"):kind=="loan"?"Půjčka":kind=="paid"?"Splátka":kind=="reverse"?"Platba opačným směrem ("+P.creditor+" → "+P.debtor+")":kind=="a"?P.creditor+" platil/a":kind=="b"?P.debtor+" platil/a":kind=="refundA"?"Vratka: "+P.creditor:"Vratka: "+P.debtor;}
        void BuildBottom(string filter)
        {
            // Switching to another project resets sorting, all filters, the date range and the
            // search text, so filters from one project never hide rows in another.
            if(filterProject!=P.id){filterProject=P.id;sortMode=0;periodFilter=0;payerFilter=0;categoryFilter="";dateFrom=dateTo=null;filter="";}
            var box=new System.Windows.Forms.TableLayoutPanel{Dock=System.Windows.Forms.DockStyle.Fill,ColumnCount=2,Margin=new System.Windows.Forms.Padding(0,12,0,8)};
            box.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent,100));box.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent,0));
            var ledger=new RoundPanel{Dock=System.Windows.Forms.DockStyle.Fill,Padding=new System.Windows.Forms.Padding(18),Margin=new System.Windows.Forms.Padding(0)};box.Controls.Add(ledger,0,0);
            var top=new System.Windows.Forms.Panel{Dock=System.Windows.Forms.DockStyle.Top,Height=98,Padding=new System.Windows.Forms.Padding(0,0,0,10)};var title=L("Položky",16,Ink,true);title.SetBounds(0,0,150,40);top.Controls.Add(title);
            // Uses the first selected row, or the current row if none is selected; the row Tag
            // holds the entry id that EditEntry receives.
            var editSelected=B("Upravit vybranou",165,()=>{if(grid==null)return;var selected=grid.SelectedRows.Cast<System.Windows.Forms.DataGridViewRow>().FirstOrDefault()??grid.CurrentRow;if(selected!=null)EditEntry(Convert.ToString(selected.Tag),null,0);},false,true);editSelected.Enabled=false;editSelected.IconGlyph="\uE70F";editSelected.SetBounds(150,0,190,37);
            top.Controls.Add(editSelected);search=new SearchText{Text=filter,BorderStyle=System.Windows.Forms.BorderStyle.None,Font=new Font("Segoe UI",10f)};search.TextChanged+=(s,e)=>FillRows();
            var frame=new FieldFrame(search){Width=220,Height=37,Anchor=AnchorStyles.Top|AnchorStyles.Right};top.Controls.Add(frame);top.Resize+=(s,e)=>frame.Left=top.ClientSize.Width-frame.Width;
            var controls=new System.Windows.Forms.FlowLayoutPanel{Dock=System.Windows.Forms.DockStyle.Bottom,Height=37,WrapContents=false,Margin=new System.Windows.Forms.Padding(0)};
            // SetPeriod returns false when the custom range is cancelled, so the combo snaps back
            // to the stored index. Setting SelectedIndex in code does not raise
            // SelectionChangeCommitted again.
            var dates=new RoundedCombo{Width=163,Font=new Font("Segoe UI",9f),ItemHeight=28};dates.Items.AddRange(new object[]{"Celé období","Tento měsíc","Minulý měsíc","Tento rok","Vlastní období…"});dates.SelectedIndex=periodFilter;dates.SelectionChangeCommitted+=(s,e)=>{if(!SetPeriod(dates.SelectedIndex)){dates.SelectedIndex=periodFilter;return;}periodFilter=dates.SelectedIndex;FillRows();};controls.Controls.Add(dates);
            // The item order must match the payerFilter indexes that Passes tests for each mode.
            // Math.Max turns a cleared selection of -1 into 0.
            var payer=new RoundedCombo{Width=165,Font=new Font("Segoe UI",9f),ItemHeight=28};payer.Items.AddRange(P.mode=="payments"?new object[]{"Všechny platby"}:P.mode=="personal"?new object[]{"Všechny typy","Výdaje a vratky","Příjmy"}:new object[]{"Všichni účastníci",P.creditor+" – výdaje",P.debtor+" – výdaje","Půjčky a převody","Vlastní platby"});payer.SelectedIndex=payerFilter;payer.SelectedIndexChanged+=(s,e)=>{payerFilter=Math.Max(0,payer.SelectedIndex);FillRows();};controls.Controls.Add(payer);
            // If the remembered category is no longer in the list, the filter shows the "all"
            // entry, but categoryFilter keeps its old value until the user picks again.
            var categories=new RoundedCombo{Width=170,Font=new Font("Segoe UI",9f),ItemHeight=28};categories.Items.Add("Všechny kategorie");foreach(var c in P.categories.OrderBy(c=>c))categories.Items.Add(c);categories.SelectedIndex=categoryFilter==""?0:Math.Max(0,categories.Items.IndexOf(categoryFilter));categories.SelectedIndexChanged+=(s,e)=>{categoryFilter=categories.SelectedIndex>0?Convert.ToString(categories.SelectedItem):"";FillRows();};controls.Controls.Add(categories);
            var order=new RoundedCombo{Width=160,Font=new Font("Segoe UI",9f),ItemHeight=28};order.Items.AddRange(new object[]{"Nejnovější nahoře","Nejstarší nahoře","Název A–Z","Částka od nejvyšší","Částka od nejnižší"});order.SelectedIndex=sortMode;order.SelectedIndexChanged+=(s,e)=>{sortMode=Math.Max(0,order.SelectedIndex);FillRows();};controls.Controls.Add(order);
            top.Controls.Add(controls);
            // The grid is read-only with single full-row selection; the edit button is enabled
            // only while a row is selected.
            grid=new ThemedGrid{Dock=System.Windows.Forms.DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,AllowUserToResizeRows=false,RowHeadersVisible=false,AutoGenerateColumns=false,SelectionMode=System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect,MultiSelect=false,BackgroundColor=System.Drawing.Color.White,BorderStyle=BorderStyle.None,CellBorderStyle=System.Windows.Forms.DataGridViewCellBorderStyle.SingleHorizontal,GridColor=System.Drawing.Color.FromArgb(234,239,246),AutoSizeColumnsMode=System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill,EnableHeadersVisualStyles=false,ColumnHeadersHeight=36,ColumnHeadersBorderStyle=System.Windows.Forms.DataGridViewHeaderBorderStyle.None,RowTemplate={Height=40}};grid.SelectionChanged+=(s,e)=>{if(editSelected!=null)editSelected.Enabled=grid.SelectedRows.Count>0;};
            grid.ColumnHeadersDefaultCellStyle=new System.Windows.Forms.DataGridViewCellStyle{BackColor=System.Drawing.Color.FromArgb(247,249,253),ForeColor=Muted,Font=new Font("Segoe UI",9f),SelectionBackColor=System.Drawing.Color.FromArgb(247,249,253)};
            grid.DefaultCellStyle=new System.Windows.Forms.DataGridViewCellStyle{BackColor=System.Drawing.Color.White,ForeColor=Ink,SelectionBackColor=System.Drawing.Color.FromArgb(232,238,255),SelectionForeColor=Ink,Font=new Font("Segoe UI",9f),Padding=new System.Windows.Forms.Padding(3)};
            // Each array is column name, header text and fill weight; the balance header depends
            // on the project mode.
            foreach(var h in new[]{new[]{"date","Datum","13"},new[]{"description","Název / poznámka","25"},new[]{"kind","Typ","17"},new[]{"category","Kategorie","15"},new[]{"amount","Částka","13"},new[]{"balance",P.mode=="payments"?"Celkem zaplaceno":P.mode=="personal"?"Zůstatek":"Dluh po položce","20"}}) grid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn{Name=h[0],HeaderText=h[1],FillWeight=int.Parse(h[2])});
            grid.ColumnHeadersDefaultCellStyle.Alignment=System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            grid.ColumnHeadersDefaultCellStyle.Padding=new System.Windows.Forms.Padding(3);
            // Header clicks do not sort, because ordering comes only from sortMode in FillRows.
            foreach(System.Windows.Forms.DataGridViewColumn c in grid.Columns)c.SortMode=System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            grid.Columns["amount"].HeaderCell.Style.Alignment=grid.Columns["balance"].HeaderCell.Style.Alignment=System.Windows.Forms.DataGridViewContentAlignment.MiddleRight;
            grid.Columns["amount"].DefaultCellStyle.Alignment=grid.Columns["balance"].DefaultCellStyle.Alignment=System.Windows.Forms.DataGridViewContentAlignment.MiddleRight;
            // Enter opens the current entry; SuppressKeyPress stops the grid from also moving to
            // the next row.
            grid.KeyDown+=(s,e)=>{if(e.KeyCode==Keys.Return&&grid.CurrentRow!=null&&grid.SelectedRows.Count>0){e.SuppressKeyPress=true;EditEntry(Convert.ToString(grid.CurrentRow.Tag),null,0);}};
            filteredSummary=L("",8,Muted,false);filteredSummary.Dock=System.Windows.Forms.DockStyle.Bottom;filteredSummary.Height=34;filteredSummary.Padding=new System.Windows.Forms.Padding(0,10,0,0);
            var gridHost=new GridScrollHost((ThemedGrid)grid){Dock=System.Windows.Forms.DockStyle.Fill};
            ledger.Controls.Add(gridHost);ledger.Controls.Add(top);ledger.Controls.Add(filteredSummary);
            // The ledger box goes into row 5 of the main layout, and the first FillRows runs once
            // all controls exist.
            layout.Controls.Add(box,0,5);FillRows();
        }
        List<Entry> Filtered()
        {
            // The search is a lower-case substring match, with the query lowered invariantly.
            var q=(search==null?"":search.Text).ToLowerInvariant();
            // Keeps the order from Logic.Ordered and searches date, description, note, category,
            // the displayed type label and the formatted amount. For example, "kategorie" matches
            // any entry whose category contains that text.
            return Logic.Ordered(P).Where(e=>{if(!Passes(e))return false;if(q.Length==0)return true;return(e.date+" "+e.description+" "+e.note+" "+e.category+" "+(e.kind=="custom"?e.paymentName:KindName(e.kind))+" "+Logic.Cash(P.currency,e.amount)).ToLowerInvariant().Contains(q);}).ToList();
        }
        /// <summary>
        /// The period, payer and category filters. Payer index 1 and 2 are the creditor's and the
        /// debtor's expenses with their refunds, 3 loans and transfers, 4 custom payments; in
        /// personal mode 1 is expenses and refunds, 2 income. The period runs from dateFrom to
        /// dateTo inclusive, either end may be open.
        /// </summary>
        bool Passes(Entry e)
        {
            // Entry dates must be stored as yyyy-MM-dd; any other form makes ParseExact throw.
            var day=DateTime.ParseExact(e.date,"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture);
            // && binds tighter than ||, so each bound is checked only when it is set.
            if(dateFrom.HasValue&&day<dateFrom.Value.Date||dateTo.HasValue&&day>dateTo.Value.Date)return false;
            if(categoryFilter!=""&&!string.Equals(e.category,categoryFilter,StringComparison.CurrentCultureIgnoreCase))return false;
            // Payments mode has a single payer option, so the payer filter always passes there.
            if(payerFilter==0||P.mode=="payments")return true;
            if(P.mode=="personal")return payerFilter==1?IsExpense(e.kind)||e.kind=="custom"||e.kind=="budgetExpense"||e.kind=="budgetRefund":e.kind=="loan"||e.kind=="budgetIncome";
            return payerFilter==1?e.kind=="a"||e.kind=="refundA":payerFilter==2?e.kind=="b"||e.kind=="refundB":payerFilter==3?e.kind=="loan"||e.kind=="paid"||e.kind=="reverse":e.kind=="custom";
        }
        /// <summary>
        /// Sets dateFrom and dateTo for a period choice: all time, this month, last month, this
        /// year, or a custom range asked for in a dialog. False means the custom range was
        /// cancelled and nothing changed.
        /// </summary>
        bool SetPeriod(int index)
        {
            // month is the first day of the current month, and every preset range is built from
            // it.
            var today=DateTime.Today;var month=new DateTime(today.Year,today.Month,1);
            if(index==4){
                // The range is asked for through PeriodPicker, as the PDF export asks for its
                // period: whole period, a range from–to, or the month of the From day.
                using(var d=new EditDialog("Vlastní období",420)){
                    d.Height=380;var picker=new PeriodPicker{mode=d.Choice("Období",new[]{"Celé období","Vlastní rozmezí od–do","Konkrétní měsíc"},1)};
                    picker.from=d.DateField("Od / libovolný den měsíce",(dateFrom??month).ToString("yyyy-MM-dd"));picker.to=d.DateField("Do (včetně)",(dateTo??today).ToString("yyyy-MM-dd"));
                    picker.mode.SelectedIndexChanged+=picker.OnModeChanged;picker.Enable();d.Validator=picker.Validate;
                    if(d.ShowDialog(this)!=System.Windows.Forms.DialogResult.OK)return false;
                    var first=picker.from.Value.Date;int chosen=picker.mode.SelectedIndex;
                    // Mode 0 clears both bounds, mode 1 takes the From day as chosen, and mode 2
                    // moves it to the first of its month.
                    dateFrom=chosen==0?(DateTime?)null:chosen==1?first:new DateTime(first.Year,first.Month,1);
                    // For mode 2 the end is the day before the next month starts, so a From day of
                    // the 14th in a 30-day month gives the 1st to the 30th.
                    dateTo=chosen==0?(DateTime?)null:chosen==1?picker.to.Value.Date:new DateTime(first.Year,first.Month,1).AddMonths(1).AddDays(-1);return true;
                }
            }
            // Index 2 runs from the first of last month to the day before this month starts; index
            // 0 leaves both bounds open.
            dateFrom=index==1?month:index==2?month.AddMonths(-1):index==3?new DateTime(today.Year,1,1):(DateTime?)null;
            dateTo=index==1?month.AddMonths(1).AddDays(-1):index==2?month.AddDays(-1):index==3?new DateTime(today.Year,12,31):(DateTime?)null;
            return true;
        }
        void FillRows()
        {
            // Calls made before BuildBottom has created the columns do nothing.
            if(grid==null||!grid.Columns.Contains("balance"))return;
            grid.Rows.Clear();var running=Logic.Running(P);var filtered=Filtered();
            var impacts=new Dictionary<string,long>();var previous=Logic.Round(Logic.OpeningExact(P));
            // Impacts are worked out over every entry in ledger order, not only the filtered ones,
            // as each running balance minus the one before it, starting from the rounded opening
            // state. For example, an opening of 100 followed by running values 150 and 120 gives
            // impacts of 50 and -30.
            foreach(var entry in Logic.Ordered(P)){impacts[entry.id]=running[entry.id]-previous;previous=running[entry.id];}
            // Mode 0 reverses the ledger order to put the newest first, mode 1 keeps it, and the
            // amount sorts compare raw stored amounts.
            IEnumerable<Entry> rows=sortMode==1?filtered:sortMode==2?filtered.OrderBy(e=>e.description,StringComparer.CurrentCultureIgnoreCase):sortMode==3?filtered.OrderByDescending(e=>e.amount):sortMode==4?filtered.OrderBy(e=>e.amount):filtered.AsEnumerable().Reverse();
            foreach(var entry in rows)
            {
                // The balance column always shows the running value from the full ledger, so it is
                // unaffected by filtering or sorting.
                int i=grid.Rows.Add(DateTime.ParseExact(entry.date,"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture).ToString("d.M.yyyy"),entry.description+(string.IsNullOrWhiteSpace(entry.note)?"":" · "+entry.note)+(entry.attachments.Count>0?"  ["+entry.attachments.Count+" příloh]":""),entry.kind=="custom"?entry.paymentName:KindName(entry.kind),entry.category,Logic.Cash(P.currency,entry.amount),Logic.Cash(P.currency,running[entry.id]));
                // A type cell is green when the entry's impact is zero or negative and Blue
                // otherwise.
                grid.Rows[i].Tag=entry.id;grid.Rows[i].Cells["kind"].Style.ForeColor=impacts[entry.id]<=0?System.Drawing.Color.FromArgb(23,120,80):Blue;
                // Shares are held in hundredths of a percent, so a stored 5000 shows as 50 %; an
                // entry without its own share uses the project share.
                grid.Rows[i].Cells["description"].ToolTipText=entry.category+"\r\n"+entry.note+"\r\n"+(entry.kind=="custom"?"Vlastní platba: "+entry.paymentName:P.mode=="personal"?"Osobní rozpočet":!entry.personal?"Podíl "+P.debtor+": "+(((decimal)(entry.share??P.share))/100).ToString("0.##")+" %":"Osobní výdaj")+"\r\nDopad: "+Logic.Cash(P.currency,impacts[entry.id]);
            }
            if(filteredSummary!=null)
            {
                // Refund kinds subtract from spending; custom payments count as spending only in
                // personal mode.
                var spendings=filtered.Where(e=>IsExpense(e.kind)||(P.mode=="personal"&&e.kind=="custom")).Sum(e=>e.kind.StartsWith("refund")?-e.amount:e.amount);
                // Repayments add and reverse payments subtract, giving the net transfer shown as
                // net repayments.
                var transfers=filtered.Where(e=>e.kind=="paid"||e.kind=="reverse").Sum(e=>e.kind=="paid"?e.amount:-e.amount);
                // Payments mode shows the count and the total paid. Other modes add spending when
                // the project uses the a kind and is not a simple loan, then income in personal
                // mode or net repayments when the project uses paid, and always end with the
                // summed impact of the filtered rows.
                filteredSummary.Text=P.mode=="payments"?filtered.Count+" plateb · Zaplaceno "+Logic.Cash(P.currency,filtered.Sum(e=>e.amount)):filtered.Count+" položek"+(Logic.Includes(P,"a")&&!Logic.IsSimpleLoan(P)?" · Výdaje "+Logic.Cash(P.currency,spendings):"")+(P.mode=="personal"?" · Příjmy "+Logic.Cash(P.currency,filtered.Where(e=>e.kind=="loan").Sum(e=>e.amount)):Logic.Includes(P,"paid")?" · Čisté splátky "+Logic.Cash(P.currency,transfers):"")+" · Dopad "+Logic.Cash(P.currency,filtered.Sum(e=>impacts[e.id]));
            }
        }
        /// <summary>
        /// Validates in order: amount above zero, share at most 10000, which the message calls 100
        /// %, then a non-blank description. The original id is kept, and the personal flag is kept
        /// only for expense kinds.
        /// </summary>
        Entry DraftEntry(Entry original,string date,string kind,string money,string share,string description,string category,string note,bool personal,List<AttachmentData> attachments){long amount=Logic.Money(money),sh=Logic.Money(share);if(amount<=0)throw new Exception("Částka musí být větší než nula.");if(sh>10000)throw new Exception("Podíl musí být mezi 0 a 100 %.");if(string.IsNullOrWhiteSpace(description))throw new Exception("Vyplňte popis.");return new Entry{id=original.id,date=date,kind=kind,amount=amount,share=(int)sh,description=description.Trim(),category=category,note=note,personal=personal&&IsExpense(kind),attachments=attachments};}
    }
}
