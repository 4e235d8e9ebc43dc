using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace GarteFen
{
    public class ThemedGrid : DataGridView
    {
        public Action<int> WheelScroll;
        bool clearOnRelease;
        protected override void OnMouseDown(MouseEventArgs e)
        {
            var hit = HitTest(e.X, e.Y);
            bool alreadySelected = e.Button == MouseButtons.Left && hit.RowIndex >= 0 && Rows[hit.RowIndex].Selected;
            // Selection is read before base handling, because that handling changes it. The flag
            // makes the matching left release clear the selection again.
            clearOnRelease = alreadySelected;
            base.OnMouseDown(e);
            if (alreadySelected) { ClearSelection(); }
        }
        protected override void WndProc(ref Message m)
        {
            bool rowRelease = false;
            // For message 0x203, lParam holds client x in its low 16 bits and y in its high 16
            // bits, and the short casts keep negative coordinates. If the message lands on a row,
            // the flag is set after base handling, so the next left release clears the selection.
            if (m.Msg == 0x203)
            {
                int position = m.LParam.ToInt32();
                rowRelease = HitTest((short)(position & 0xffff), (short)(position >> 16)).RowIndex >= 0;
            }
            base.WndProc(ref m);
            if (rowRelease) clearOnRelease = true;
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Left && clearOnRelease)
            {
                ClearSelection();
                clearOnRelease = false;
            }
        }
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // When WheelScroll is set, it receives the whole delta and the grid never scrolls
            // itself.
            if (WheelScroll != null) WheelScroll(e.Delta);
            else base.OnMouseWheel(e);
        }
        /// <summary>
        /// Paints the row under the pointer with the hover colour and every other row with the card
        /// colour; -1 clears the hover. Cells carry their own styles after Theme.Apply, so the
        /// colour is set on each cell.
        /// </summary>
        public static void ApplyHover(DataGridView grid, int row)
        {
            foreach (DataGridViewRow line in grid.Rows)
            {
                Color back = line.Index == row ? Theme.Hover : Theme.Card;
                foreach (DataGridViewCell cell in line.Cells)
                    if (cell.Style.BackColor != back) cell.Style.BackColor = back;
            }
        }
    }
    /// <summary>
    /// A vertical bar over an abstract range: total items, a page of visible items, and a value
    /// from 0 to Maximum. Maximum is total minus page, floored at 0.
    /// </summary>
    public class ThemedScrollBar : Control
    {
        int total, page, value, grab; bool dragging, hover; public int WheelStep = 1; public event EventHandler ValueChanged;
        public ThemedScrollBar() { SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); Width = 14; TabStop = false; AccessibleRole = AccessibleRole.ScrollBar; Cursor = Cursors.Hand; }
        public int Maximum { get { return Math.Max(0, total-page); } } public int Value { get { return value; } }
        public void Configure(int count, int visible, int position) { total = Math.Max(0, count); page = Math.Max(1, visible); value = Math.Max(0, Math.Min(Maximum, position)); Invalidate(); }
        /// <summary>
        /// The thumb takes page/total of the height, but never less than 26 px or more than the
        /// height. Its top sits at value/Maximum of the free travel. For example, height 200, total
        /// 100, page 20 and value 40 give a 40 px thumb at top 80.
        /// </summary>
        Rectangle Thumb { get { int h = Math.Min(Height, Math.Max(26, total <= 0 ? Height : (int)(Height*(double)page/total))), top = Maximum == 0 ? 0 : (int)Math.Round((Height-h)*(double)value/Maximum); return new Rectangle(4,top,Math.Max(3,Width-7),h); } }
        /// <summary>
        /// The value is clamped, and ValueChanged fires only on a real change.
        /// </summary>
        void SetValue(int next) { next = Math.Max(0,Math.Min(Maximum,next)); if (value==next) return; value=next; Invalidate(); if (ValueChanged!=null) ValueChanged(this,EventArgs.Empty); }
        /// <summary>
        /// Each wheel notch of 120 (at least one) moves the value by the system's wheel lines, or
        /// by a whole page when that setting is negative, times WheelStep. A positive delta moves
        /// towards 0. For example, delta −240 with 3 lines and WheelStep 16 adds 96.
        /// </summary>
        public void MoveWheel(int delta) { int lines = SystemInformation.MouseWheelScrollLines; if (lines<0) lines=page; SetValue(value - Math.Sign(delta)*Math.Max(1,lines)*Math.Max(1,Math.Abs(delta)/120)*WheelStep); }
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Theme.Card);
            if (Height < 2 || Width < 2) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle r = Thumb; if(r.Height<2) return;
            using (GraphicsPath path = RoundPanel.Shape(r,Math.Min(4,r.Width/2)))
            using (SolidBrush brush = new SolidBrush(dragging||hover?Theme.Link:Theme.Muted)) e.Graphics.FillPath(brush,path);
        }
        protected override void OnMouseEnter(EventArgs e) { hover=true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover=false; Invalidate(); base.OnMouseLeave(e); }
        /// <summary>
        /// Pressing on the thumb starts a drag, records the grab offset and captures the mouse.
        /// Pressing elsewhere jumps one page towards the click.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if(e.Button!=MouseButtons.Left) return; if(Thumb.Contains(e.Location)){dragging=true; grab=e.Y-Thumb.Top; Capture=true;} else SetValue(value+(e.Y<Thumb.Top?-page:page)); Invalidate(); }
        /// <summary>
        /// The thumb top (pointer minus grab, clamped to the travel) maps back to a value. For
        /// example, with 160 px of travel and Maximum 80, a top of 40 gives 20.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if(!dragging) return; int travel=Height-Thumb.Height; if(travel>0)SetValue((int)Math.Round(Math.Max(0,Math.Min(travel,e.Y-grab))*(double)Maximum/travel)); }
        protected override void OnMouseUp(MouseEventArgs e) { dragging=false; Capture=false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnMouseWheel(MouseEventArgs e) { MoveWheel(e.Delta); base.OnMouseWheel(e); }
    }
    public class GridScrollHost : UserControl
    {
        readonly ThemedGrid grid; readonly ThemedScrollBar bar; bool syncing;
        public GridScrollHost(ThemedGrid view)
        {
            AutoScaleMode=AutoScaleMode.None; BackColor=Theme.Card; grid=view;
            grid.Dock=DockStyle.None; grid.ScrollBars=ScrollBars.None; bar=new ThemedScrollBar(); Controls.Add(grid); Controls.Add(bar);
            grid.WheelScroll=bar.MoveWheel;
            // The first displayed row is clamped to the last row, and an empty grid is left alone.
            bar.ValueChanged+=delegate { if(grid.RowCount>0) { grid.FirstDisplayedScrollingRowIndex=Math.Max(0,Math.Min(grid.RowCount-1,bar.Value)); Sync(); } };
            grid.RowsAdded+=delegate{Sync();}; grid.RowsRemoved+=delegate{Sync();}; grid.Scroll+=delegate{Sync();}; grid.RowHeightChanged+=delegate{Sync();}; grid.KeyUp+=delegate{Sync();}; grid.ColumnHeadersHeightChanged+=delegate { Sync(); };
        }
        protected override void OnLayout(LayoutEventArgs e) { base.OnLayout(e); Sync(); }
        public void Sync()
        {
            // The flag stops re-entry while Sync resizes the grid and reconfigures the bar, since
            // either step can raise events that call Sync.
            if (syncing || grid==null || bar==null || IsDisposed) return; syncing=true;
            try {
                int headers = grid.ColumnHeadersVisible ? grid.ColumnHeadersHeight : 0;
                // Every row is taken to have the first row's height, or the template's height when
                // the grid is empty. For example, with 230 px, 30 px headers and 22 px rows, 9
                // rows fit and the grid is cut to 228 px. A 12-row grid then shows the 14 px bar.
                int row = grid.RowCount>0 ? grid.Rows[0].Height : grid.RowTemplate.Height;
                int visible = Math.Max(1,(ClientSize.Height-headers)/Math.Max(1,row));
                bool needed = grid.RowCount>visible;
                int width = needed ? 14 : 0;
                int fullRows = Math.Max(0,(ClientSize.Height-headers)/Math.Max(1,row));
                int gridHeight = Math.Min(ClientSize.Height, headers + fullRows*row);
                grid.SetBounds(0,0,Math.Max(1,ClientSize.Width-width),Math.Max(1,gridHeight));
                bar.SetBounds(Math.Max(0,ClientSize.Width-14),headers,14,Math.Max(1,ClientSize.Height-headers));
                bar.Visible=needed;
                int first=grid.FirstDisplayedScrollingRowIndex;
                bar.Configure(grid.RowCount,visible,first<0?0:first);
            } finally { syncing=false; }
        }
    }
    /// <summary>
    /// The content's top is held at minus the bar value, so the bar counts pixels. A WheelStep of
    /// 16 makes each wheel line move 16 px.
    /// </summary>
    public sealed class ThemedScrollArea : Panel
    {
        readonly Panel viewport = new Panel(); readonly ThemedScrollBar bar = new ThemedScrollBar { WheelStep = 16 }; readonly Control content; bool syncing;
        public ThemedScrollArea(Control body)
        {
            content = body; content.Dock = DockStyle.None; viewport.Controls.Add(content); Controls.Add(viewport); Controls.Add(bar);
            bar.ValueChanged += delegate { content.Top = -bar.Value; };
            content.SizeChanged += delegate { Arrange(); }; Watch(viewport);
        }
        public void ScrollWheel(int delta) { bar.MoveWheel(delta); }
        /// <summary>
        /// Hooks the wheel on the viewport and on every descendant, including controls added later.
        /// </summary>
        void Watch(Control control)
        {
            control.MouseWheel += delegate(object s,MouseEventArgs e) { bar.MoveWheel(e.Delta); };
            control.Enter += delegate
            {
                // When a nested control gains focus while partly outside the viewport, the content
                // scrolls by the overhang. For example, a control reaching 430 in a 400-high
                // viewport scrolls it by 30.
                if (control == viewport || control == content) return;
                Rectangle r = viewport.RectangleToClient(control.RectangleToScreen(control.ClientRectangle));
                int move = r.Top < 0 ? r.Top : r.Bottom > viewport.Height ? r.Bottom-viewport.Height : 0;
                if(move!=0){ bar.Configure(content.Height, viewport.Height, bar.Value+move); content.Top=-bar.Value; }
            };
            control.ControlAdded += delegate(object s,ControlEventArgs e){ Watch(e.Control); };
            foreach(Control child in control.Controls) Watch(child);
        }
        protected override void OnLayout(LayoutEventArgs e) { base.OnLayout(e); Arrange(); }
        void Arrange()
        {
            // The guard matters because setting content.Width below can raise SizeChanged, which
            // calls Arrange again.
            if (syncing || content == null) return;
            syncing=true;
            try
            {
                int width=Math.Max(1,ClientSize.Width), height=Math.Max(1,ClientSize.Height);
                // Content is first given the full width to measure its height there. Only if that
                // height exceeds the area is it narrowed for the 14 px bar.
                content.MinimumSize=new Size(width,0); content.Width=width;
                bool needed=content.Height>height;
                int viewWidth=Math.Max(1,width-(needed?14:0));
                viewport.SetBounds(0,0,viewWidth,height);
                content.MinimumSize=new Size(viewWidth,0); content.Width=viewWidth;
                bar.SetBounds(viewWidth,0,14,height);
                // Passing the current value re-clamps it, so shrinking content pulls the view back
                // up.
                bar.Configure(content.Height,height,bar.Value); content.Top=-bar.Value; bar.Visible=needed;
            } finally { syncing=false; }
        }
    }

    public static class ExtendedTests
    {
        /// <summary>
        /// The first failure throws with the check's name, so Run never reaches the report write.
        /// </summary>
        private static void Check(bool ok, string name, List<string> list)
        { if (!ok) throw new Exception(name); list.Add("PASS: " + name); }
        public static void Run(string report)
        {
            var lines = new List<string>();
            var db = Logic.Seed();
            Logic.Validate(db);
            Project p = db.projects[0];
            long initialDebt = Logic.Totals(p)["debt"];
            p.items.Add(new Entry { description="Podíl čtvrtina", kind="a", amount=10000, share=2500 });
            // Amounts are in hundredths, and shares use a 10000 scale. The first expense kind adds
            // amount×share/10000 (2500). The second subtracts the remaining 7500, leaving the debt
            // 5000 below its start.
            Check(Logic.Totals(p)["debt"]==initialDebt+2500, "Vlastní podíl na výdaji Tomáše", lines);
            p.items.Add(new Entry { description="Výdaj Lukáše", kind="b", amount=10000, share=2500 });
            Check(Logic.Totals(p)["debt"]==initialDebt-5000, "Vlastní podíl na výdaji Lukáše", lines);
            long splitDebt=Logic.Totals(p)["debt"];
            p.share=9000;
            // Entries keep their own share, so changing the project default leaves the debt
            // unchanged.
            Check(Logic.Totals(p)["debt"]==splitDebt,"Změna výchozího podílu nepřepočítá historii ani počáteční souhrny",lines);
            p.items.Add(new Entry { description="Osobní", kind="a", amount=12345, share=9000, personal=true });
            Check(Logic.Totals(p)["debt"]==splitDebt && Logic.Totals(p)["personal"]==12345, "Osobní nákup nezmění společný dluh", lines);
            p.items.Add(new Entry { description="Vratka Tomášovi", kind="refundA", amount=10000, share=2500 });
            p.items.Add(new Entry { description="Vratka Lukášovi", kind="refundB", amount=10000, share=2500 });
            Check(Logic.Totals(p)["debt"]==initialDebt, "Vratky vyruší původní výdaje při stejných podílech", lines);
            p.items.Add(new Entry { description="Splátka", kind="paid", amount=100000, share=9000 });
            p.items.Add(new Entry { description="Opačná platba", kind="reverse", amount=25000, share=9000 });
            // Repayment and reverse payment count in full regardless of share: −100000 + 25000 =
            // −75000.
            Check(Logic.Totals(p)["debt"]==initialDebt-75000, "Splátka i opačná platba v plné výši", lines);
            Logic.Validate(db);
            var last = Logic.Ordered(p).Last();
            Check(Logic.Running(p)[last.id]==Logic.Totals(p)["debt"], "Průběžný dluh souhlasí s konečným součtem", lines);
            var rp = Project.Create("Haléře"); rp.openingShare=5000;
            for (int i=0;i<3;i++) rp.items.Add(new Entry{kind="a",description="Haléř",amount=1,share=5000});
            // Three half shares of 1 sum to 1.5, and the check expects 2, so the sum is rounded
            // once. Rounding each entry would give 3 or 0.
            Check(Logic.Totals(rp)["debt"]==2 && Logic.Running(rp)[rp.items.Last().id]==2, "Zaokrouhlení se nekumuluje po jednotlivých půlkách haléře", lines);
            var pp=Project.Create("Osobní"); pp.mode="personal";
            pp.items.Add(new Entry{kind="loan",description="Příjem",amount=10000});
            pp.items.Add(new Entry{kind="a",description="Nákup",amount=3000});
            pp.items.Add(new Entry{kind="refundA",description="Vratka",amount=1000});
            // In personal mode, income adds, a purchase subtracts, and its refund adds back: 10000
            // − 3000 + 1000 = 8000.
            Check(Logic.Totals(pp)["debt"]==8000 && Logic.Running(pp)[pp.items.Last().id]==8000, "Osobní rozpočet s vrácením nákupu", lines);
            var before = Logic.Clone(db);
            var changed = Logic.Clone(db);
            changed.projects[0].items[0].amount = 20000;
            Audit.Capture(before, changed, "Test");
            Check(changed.history.Count == before.history.Count + 1
                && changed.history.Last().before.Contains("100,00")
                && changed.history.Last().after.Contains("200,00"), "Historie obsahuje původní i novou hodnotu", lines);
            byte[] sample = Encoding.UTF8.GetBytes("Účtenka – zkušební příloha");
            string digest;
            // The stored hash is the lowercase hex SHA-256 of the raw bytes. Any exception from
            // Validate on the altered hash counts as a rejection.
            using (SHA256 hash = SHA256.Create()) digest = BitConverter.ToString(hash.ComputeHash(sample)).Replace("-", "").ToLowerInvariant();
            p.items[0].attachments.Add(new AttachmentData { name = "uctenka.txt", content = Convert.ToBase64String(sample), sha256 = digest });
            Logic.Validate(db);
            string pack = BackupCodec.Pack(db, "zkusebni-heslo-456");
            var loaded = BackupCodec.Unpack(pack, "zkusebni-heslo-456");
            Check(loaded.projects[0].items[0].attachments[0].content == Convert.ToBase64String(sample), "Příloha se zachová i v šifrované záloze", lines);
            var bad = Logic.Clone(db); bad.projects[0].items[0].attachments[0].sha256 = "bad";
            bool rejected=false; try { Logic.Validate(bad); } catch { rejected=true; }
            Check(rejected, "Poškozená příloha je odmítnutá", lines);

            // Skutečný startovací převod verze 3 -> 5 se musí provést před uložením
            // aktualizovaných dat a bez ztráty podílu z historie.
            string folder = Path.GetDirectoryName(Path.GetFullPath(report));
            string migrationRoot = Path.Combine(folder, "migration-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(migrationRoot);
            // A version-3 file is written as data.json. Opening a Store on it must yield version 5
            // and the TotalsLegacy debt, leave exactly one Pred-aktualizaci-* backup identical to
            // the original text, and give the first item share 5000.
            var legacy = Logic.Seed(); legacy.version = 3; legacy.projects[0].openingShare=null;
            legacy.projects[0].items.Add(new Entry{description="Starší položka",kind="a",amount=1,share=null});
            string original = Logic.Encode(legacy);
            long originalDebt = Logic.TotalsLegacy(legacy.projects[0])["debt"];
            File.WriteAllText(Path.Combine(migrationRoot,"data.json"), original, Encoding.UTF8);
            using (Store final = new Store(migrationRoot,"","")) {
                Check(final.Db.version == 5 && Logic.Totals(final.Db.projects[0])["debt"] == originalDebt, "Převod verze 3 zachová dluh i podíl starších položek", lines);
                string backup = Directory.GetFiles(final.BackupDir, "Pred-aktualizaci-*").Single();
                Check(File.ReadAllText(backup) == original, "Před aktualizací vznikne přesná záloha původních dat", lines);
                int? oldShare = final.Db.projects[0].items[0].share;
                Check(oldShare.GetValueOrDefault()==5000 && oldShare.HasValue, "Starší položka dostane svůj původní podíl", lines);
            }
            var pdfProject = Logic.Seed().projects[0];
            var small = new Database { selected=pdfProject.id, projects=new List<Project>{pdfProject} };
            Logic.Validate(small);
            // 43 entries on days 1–28 of one month, with rotating kind and share, must fill three
            // pages, seen as /Count 3 in the PDF text. The second Write covers a month without
            // entries and passes if it does not throw.
            for (int i=0;i<43;i++) pdfProject.items.Add(new Entry { date=new DateTime(2026,11,1+i%28).ToString("yyyy-MM-dd"), kind=i%3==0?"paid":i%3==1?"a":"b", amount=100000+i*151, share=i%2==0?5000:3000, description="Účtenka č. "+(i+1)+" – oprava a materiál pro dům", category=i%2==0?"Materiál":"Práce" });
            string pdf = Path.Combine(folder,"mesicni-prehled-test.pdf");
            MonthlyPdf.Write(pdf,pdfProject,new DateTime(2026,11,1));
            string text=File.ReadAllText(pdf,Encoding.ASCII);
            Check(text.Contains("/Count 3"),"Měsíční PDF s 43 položkami má tři strany",lines);
            MonthlyPdf.Write(Path.Combine(folder,"mesicni-prehled-prazdny.pdf"),pdfProject,new DateTime(2026,10,1));
            lines.Add("PASS: Měsíční PDF bez položek vytvořeno.");
            File.WriteAllLines(report, lines, Encoding.UTF8);
        }
    }
}
