/*
 * Runs the main budgeting window: a fixed sidebar holds the project picker, pinned projects,
 * navigation buttons and a profile badge, and the docked main panel is rebuilt as one page at a
 * time. Edits go through Change, which works on a cloned database, validates and audits it, saves
 * it to the store and pushes the prior snapshot for undo. RefreshAll then refills the picker and
 * redraws the page chosen by the workspace string and the selected project. While the picker is
 * refilled, the rendering flag is set so its selection events are not taken as user switches.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Net.Http;
using System.Collections;

namespace GarteFen
{
    public partial class MainWindow : Form
    {
        const string PinnedFormat = "GarteFen.PinnedProject";
        const string SyncEndpoint = "https://budget-sync.example/sync/index.php";
        const string SyncAccountEndpoint = "https://budget-sync.example/sync/accounts.php";
        readonly Store store;
        /// <summary>
        /// Holds the database snapshot from before each Change, newest on top.
        /// </summary>
        readonly Stack<Database> undo = new Stack<Database>();
        bool rendering;
        ComboBox projectList;
        Panel main;
        TableLayoutPanel layout;
        Label status;
        TextBox search;
        DataGridView grid;
        bool busy;
        string sessionPassword = "";
        int periodFilter;
        int payerFilter;
        int sortMode;
        string categoryFilter = "";
        string filterProject = "";
        DateTime? dateFrom;
        DateTime? dateTo;
        Label filteredSummary;
        System.Windows.Forms.Timer autoTimer;
        string jobCustomerId;
        /// <summary>
        /// Index-aligned with JobKindNames: each kind key at position i has its display name at the
        /// same position.
        /// </summary>
        static readonly string[] JobKinds = { "hourly", "fixed", "material", "payment" };
        static readonly string[] JobKindNames = { "Hodinová práce", "Pevná cena", "Materiál a služby", "Přijatá úhrada" };
        /// <summary>
        /// Win32 call returning the clipboard's change counter, which grows each time the clipboard
        /// contents change.
        /// </summary>
        [DllImport("user32.dll")]
        static extern uint GetClipboardSequenceNumber();
        Panel sidebar;
        PinnedList pinnedProjects;
        SyncPreferences syncPreferences = new SyncPreferences { enabled = false, automatic = true };
        bool syncRunning, closeAfterSync;
        SyncIndicator syncButton, syncProgress;
        System.Windows.Forms.Timer syncSchedule;
        System.Windows.Forms.Timer syncAnimation;
        Action releaseVault;
        string workspace = "overview";
        ProfileBadge profileBadge;
        readonly Dictionary<string, NiceButton> navButtons = new Dictionary<string, NiceButton>();
        /// <summary>
        /// The selected project of the live database; First throws when no project has the selected
        /// id, so callers check HasProject first where there may be none.
        /// </summary>
        Project P { get { return store.Db.projects.First(x => x.id == store.Db.selected); } }
        static Color Ink { get { return Theme.Ink; } }
        static Color Muted { get { return Theme.Muted; } }
        static Color Blue { get { return Theme.Link; } }
        static Color Canvas { get { return Theme.Canvas; } }
        protected override CreateParams CreateParams
        {
            get
            {
                var p = base.CreateParams;
                // Adds the composited extended window style, which has Windows double-buffer
                // painting of the form and all its child controls.
                p.ExStyle |= 0x02000000;
                return p;
            }
        }
        /// <summary>
        /// The form takes the shared store; every read and save of the database goes through it.
        /// </summary>
        public MainWindow(Store st)
        {
            store = st;
            Icon = BrandIcon.Create();
            Text = "Rozpočítáno · verze 3.7.14";
            ClientSize = new Size(1420, 900);
            MinimumSize = new Size(1140, 900);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Canvas;
            Font = new Font("Segoe UI", 10);
            AutoScaleMode = AutoScaleMode.Dpi;
            main = new Panel { Dock = DockStyle.Fill, Padding = new Padding(26, 24, 26, 18), BackColor = Canvas };
            // main is added before the sidebar, so the sidebar comes later in the collection, is
            // docked first on the left, and main fills what remains.
            Controls.Add(main);
            BuildSidebar();
            // RefreshAll needs the picker and profile badge that BuildSidebar creates, so it must
            // come after it.
            RefreshAll();
            FormClosed += (s,e) => ReleaseVault();
            FormClosing += (s,e) => {
                // Closing is cancelled while busy is set, so the form stays open until the work
                // that set it has finished.
                if (busy) {
                    e.Cancel = true;
                    MessageBox.Show(this, "Počkejte prosím na dokončení odesílání zálohy.");
                }
            };
            InitializeAutomation();
            // The theme is applied once the handle exists and again on first show, after
            // ArrangeSidebar has positioned the sidebar.
            HandleCreated += (s,e) => Theme.Apply(this);
            Shown += (s,e) => { ArrangeSidebar(); Theme.Apply(this); };
        }
        /// <summary>
        /// Builds a label with AutoSize off, so callers must give it bounds or a dock style or it
        /// keeps the default size.
        /// </summary>
        Label L(string text, float size=10, Color? color=null, bool bold=false)
        { return new Label { Text=text, Font=new Font("Segoe UI", size, bold?FontStyle.Bold:FontStyle.Regular), ForeColor=color ?? Ink, AutoSize=false, BackColor=Color.Transparent, TextAlign=ContentAlignment.MiddleLeft }; }
        /// <summary>
        /// With editable set, the button starts disabled while the selected project is locked.
        /// Because of the short-circuit, P is read only when editable is true, so sidebar buttons
        /// can be built before any project exists.
        /// </summary>
        NiceButton B(string text,int width,Action fn,bool primary=false,bool editable=false)
        {
            var b=new NiceButton{Text=text,Width=width,Primary=primary,Enabled=!editable||!P.locked};
            b.Click+=(s,e)=>Safe(fn); return b;
        }
        /// <summary>
        /// Any exception from the action is shown as a warning box with its message instead of
        /// propagating out of the event handler.
        /// </summary>
        void Safe(Action fn)
        {
            try { fn(); } catch(Exception ex) { MessageBox.Show(this, ex.Message, "Rozpočítáno", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
        void BuildSidebar()
        {
            var side = new Panel { Dock = DockStyle.Left, Width = 218, BackColor = Theme.Card, Padding = new Padding(18, 28, 18, 18) };
            Controls.Add(side);
            var brand = new BrandWordmark();
            brand.SetBounds(30, 17, 158, 38);
            side.Controls.Add(brand);
            projectList = new RoundedCombo { Font = new Font("Segoe UI", 10) };
            projectList.SetBounds(18, 73, 182, 34);
            side.Controls.Add(projectList);
            sidebar = side; pinnedProjects = new PinnedList { Visible = false };
            // The pinned list starts hidden with zero height under the picker; RefreshPinned and
            // ArrangeSidebar size and show it later.
            pinnedProjects.SetBounds(18, 115, 182, 0); side.Controls.Add(pinnedProjects); ConfigurePinnedDrop(pinnedProjects);
            // Picker positions match store.Db.projects because RefreshAll and BuildOverview fill
            // the list in that order. The rendering check ignores the selection change caused by
            // refilling it.
            projectList.SelectedIndexChanged += (s, e) => { if (!rendering && projectList.SelectedIndex >= 0) Safe(() => SwitchProject(store.Db.projects[projectList.SelectedIndex].id)); };
            // A committed pick switches again only when the user is away from the overview or
            // inside a job customer view.
            projectList.SelectionChangeCommitted += (s, e) => { if (!rendering && projectList.SelectedIndex >= 0 && (workspace != "overview" || jobCustomerId != null)) Safe(() => SwitchProject(store.Db.projects[projectList.SelectedIndex].id)); };
            int y = 150; var buttons = new[] { new[] { "▦  Přehled", "overview" }, new[] { "☷  Položky", "items" }, new[] { "▤  Zakázky", "jobs" }, new[] { "▣  Zálohy a e-mail", "backup" }, new[] { "▤  Export do PDF", "pdf" }, new[] { "+  Nový projekt", "new" }, new[] { "?  Nápověda", "help" } };
            foreach (var it in buttons) {
                var action = it[1];
                var b = B(it[0], 182, () => LeftNav(action));
                navButtons[action] = b;
                // new and help fall to the default branch and share the jobs icon colours.
                b.NavigationItem = true; switch (action) { case "overview": b.LightIconColor = Color.FromArgb(31, 92, 193); b.DarkIconColor = Color.FromArgb(139, 180, 255); break; case "items": b.LightIconColor = Color.FromArgb(0, 105, 115); b.DarkIconColor = Color.FromArgb(103, 212, 213); break; case "jobs": b.LightIconColor = Color.FromArgb(111, 64, 163); b.DarkIconColor = Color.FromArgb(195, 159, 253); break; case "backup": b.LightIconColor = Color.FromArgb(32, 112, 72); b.DarkIconColor = Color.FromArgb(121, 217, 164); break; case "pdf": b.LightIconColor = Color.FromArgb(166, 77, 24); b.DarkIconColor = Color.FromArgb(255, 174, 113); break; default: b.LightIconColor = Color.FromArgb(111, 64, 163); b.DarkIconColor = Color.FromArgb(195, 159, 253); break; }
                // Every item except "new" is drawn quiet; overview starts active until RefreshAll
                // marks the current workspace.
                b.Quiet = it[1] != "new"; b.Active = it[1] == "overview";
                b.SetBounds(18, y, 182, 36); side.Controls.Add(b); y += 42;
            }
            profileBadge = new ProfileBadge { Width = 182, Height = 64, ProfileName = store.Db.profileName };
            // The badge sits 88 px above the sidebar's current bottom and is anchored there, so it
            // follows later height changes.
            profileBadge.SetBounds(18, side.Height - 88, 182, 64); profileBadge.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
            profileBadge.Click += (s,e) => OpenProfile(); side.Controls.Add(profileBadge);
            side.SizeChanged += (s,e) => ArrangeSidebar();
        }
        /// <summary>
        /// Runs action on a copy of the database. allow lets the action through even when the
        /// selected project is locked, which unlock and lock actions need.
        /// </summary>
        void Change(Action<Database> action, bool allow=false)
        {
            if (!allow && HasProject && P.locked) throw new Exception("Projekt je zamknutý. Nejprve jej odemkněte.");
            // before is a snapshot of the live data and next is a second copy that the action
            // edits, so the live database and the undo entry are never touched by the action.
            Database before = Logic.Clone(store.Db), next = Logic.Clone(before);
            // Validate runs before the save, so an exception from the action or from Validate
            // leaves the store, the audit and the undo stack unchanged; on success, the pre-change
            // snapshot is pushed and the page is redrawn.
            action(next); Logic.Validate(next); Audit.Capture(before, next, "Nastavení projektu"); store.Save(next); undo.Push(before); RefreshAll();
        }
        Project Selected(Database d) { return d.projects.First(x => x.id == d.selected); }
        /// <summary>
        /// Rebuilds the sidebar state and draws the page of the current workspace. The profile,
        /// admin, jobs and backup pages need no project; every other page shows the welcome page
        /// while the profile holds only the starter placeholder.
        /// </summary>
        void RefreshAll()
        {
            // The rendering flag stops the rebuilt list from counting as a user switch; the list
            // is filled in store.Db.projects order, which the picker's handlers rely on.
            rendering = true;
            // The starter placeholder is not offered in the picker; the welcome page stands in for it.
            projectList.Items.Clear();
            if (HasProject) foreach (var p in store.Db.projects) projectList.Items.Add(ProjectLabel(p) + (p.locked ? "  🔒" : ""));
            // FindIndex gives -1 when the selected id is missing, which leaves the picker with no
            // selection.
            projectList.SelectedIndex = HasProject ? store.Db.projects.FindIndex(x => x.id == store.Db.selected) : -1;
            rendering = false;
            profileBadge.ProfileName = store.Db.profileName; profileBadge.Active = workspace == "profile" || workspace == "admin"; profileBadge.Invalidate();
            // Jobs is offered only while the jobs module is on, the same rule ArrangeSidebar uses.
            navButtons["jobs"].Visible = store.Db.jobs.enabled;
            // Only the button whose key equals the workspace is active; for profile or admin, no
            // nav button matches and none is lit.
            foreach (var n in navButtons) n.Value.Active = n.Key == workspace;
            RefreshPinned();
            if (workspace == "profile") RenderProfile();
            else if (workspace == "admin") RenderAdmin();
            else if (workspace == "jobs") RenderJobs();
            else if (workspace == "backup") RenderBackup();
            else if (!HasProject) RenderWelcome();
            else if (P.jobs != null) RenderJobs();
            else if (P.vault) RenderVault();
            else if (workspace == "items") RenderItems();
            else if (workspace == "categories") RenderCategories();
            else if (workspace == "panels") RenderPanels();
            else BuildOverview();
            // Applied after the page is built, so the newly created controls take the current
            // theme.
            Theme.Apply(this);
        }
        /// <summary>
        /// Sidebar actions: the pages switch the workspace, the rest open their dialog over the
        /// current page.
        /// </summary>
        void LeftNav(string action)
        {
            // A jobs project has no budget entries; its PDF is the jobs report.
            if (action == "pdf") { if (ProjectJobs) ExportJobs(); else ExportReport(); return; }
            if (action == "new") { NewProject(); return; }
            if (action == "help") { ShowHelp(); return; }
            // Clears any open job customer, so the new page starts from its top level.
            jobCustomerId = null; workspace = action; RefreshAll();
        }
        /// <summary>
        /// Disposes the page in main, so none of its handlers runs on the changed data, and with
        /// main's layout suspended returns a page whose row 0 is the header
        /// (heading, subtitle and an optional back button), row 1 is left for the content and
        /// row 2 holds a footer label that pages may fill.
        /// Callers add their content at (0,1) and then call main.ResumeLayout. A null back goes
        /// to the overview; a null backText shows no back button.
        /// </summary>
        TableLayoutPanel PageBase(string title, string sub, string backText, Action back)
        {
            // Disposing a control removes it from main.Controls, so the loop ends once the panel
            // is empty.
            main.SuspendLayout(); while (main.Controls.Count > 0) main.Controls[0].Dispose();
            var page = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = Canvas };
            page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 88)); page.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); page.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            var footer = L("", 9, Muted); footer.Dock = DockStyle.Fill; page.Controls.Add(footer, 0, 2);
            var h = new PageHeaderState { owner = this, header = new Panel { Dock = DockStyle.Fill } };
            h.heading = L(title, 22, Ink, true); h.heading.SetBounds(0, 0, 600, 46); h.heading.AutoEllipsis = true; h.header.Controls.Add(h.heading);
            h.sub = L(sub, 10, Muted); h.sub.SetBounds(0, 50, 600, 24); h.sub.AutoEllipsis = true; h.header.Controls.Add(h.sub);
            h.header.Resize += h.FitSubtitle;
            if (backText != null) {
                // The default back action returns to the overview and drops any open job customer,
                // like LeftNav does.
                var backState = new BackButtonState { page = h, back = B(backText, 117, back ?? (() => { jobCustomerId = null; workspace = "overview"; RefreshAll(); })) };
                // Arrange runs once at once to place the back button, because Resize fires only on
                // later size changes.
                backState.back.Height = 36; h.header.Controls.Add(backState.back); h.header.Resize += backState.Arrange; backState.Arrange(h.header, EventArgs.Empty);
            } else { h.header.Resize += h.FitHeading; h.FitHeading(h.header, EventArgs.Empty); }
            h.FitSubtitle(h.header, EventArgs.Empty);
            page.Controls.Add(h.header, 0, 0); main.Controls.Add(page);
            return page;
        }
        /// <summary>
        /// "+ Platba" on a payment card: a new custom entry named after the card and prefilled
        /// with its preset amount.
        /// </summary>
        void AddEntry(string panelId) { var p = P.panels.First(x => x.id == panelId); EditEntry(null, p.text, p.defaultAmount); }

        void BuildOverview()
        {
            // A locked project gets the lock page instead of the overview.
            if (P.locked) { RenderLocked(); return; }
            rendering = true;
            // The search text is read before the old page is disposed, so the typed filter
            // survives the rebuild.
            var query = search == null ? "" : search.Text;
            // The picker is refilled here under the rendering flag, with no HasProject check, so
            // the overview relies on a selected project existing.
            main.SuspendLayout(); while (main.Controls.Count > 0) main.Controls[0].Dispose(); projectList.Items.Clear();
            foreach (var p in store.Db.projects) projectList.Items.Add(ProjectLabel(p) + (p.locked ? "  🔒" : ""));
            projectList.SelectedIndex = store.Db.projects.FindIndex(x => x.id == store.Db.selected);
            layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7, BackColor = Canvas };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Five fixed rows of 82, 24, 210, 108 and 98 px, then a fill row and a 25 px note row
            // at index 6.
            foreach (var height in new[]{82,24,210,108,98}) { layout.RowStyles.Add(new RowStyle(SizeType.Absolute,height)); }
            layout.RowStyles.Add(new RowStyle(SizeType.Percent,100)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute,25));
            main.Controls.Add(layout);

            var header = new Panel { Dock = DockStyle.Fill };
            var kicker = L("Projekty / " + P.name + ProjectDateCaption(), 10, Muted);
            kicker.SetBounds(0, 0, 750, 24); header.Controls.Add(kicker);
            // The label text is the first space-separated word of the project label; the Paint
            // handler then draws the project icon over a 41×34 area inside it.
            var glyph=L(ProjectLabel(P).Split(new[]{' '},2)[0],23,Ink,true);
            glyph.SetBounds(0,30,53,48); glyph.Paint+=(s,e)=>{using(var font=new Font("Segoe UI",11.5f,FontStyle.Bold))ProjectIcon.Paint(e.Graphics,new Rectangle(6,6,41,34),P.name,font,Ink);}; header.Controls.Add(glyph);
            var title = L(P.name, 25, Ink, true);
            title.SetBounds(56, 30, 594, 48); title.Anchor=AnchorStyles.Left|AnchorStyles.Top|AnchorStyles.Right; header.Controls.Add(title);
            var add = B("+ Přidat položku", 157, () => EditEntry(null), true, true);
            header.Controls.Add(add);
            var pin = B(P.pinned ? "★ Odepnout" : "☆ Připnout", 125, TogglePinned);
            header.Controls.Add(pin);
            // Keeps the buttons pinned to the right edge. With a header 1000 px wide, add goes to
            // x 843, pin to x 700, and the title gets 622 px, ending at 678 before the pin button.
            // Below about 523 px, the 145 px floor lets the title run under the buttons.
            Action layoutHeader = () => { add.Location=new Point(header.Width-157,31); pin.Location=new Point(header.Width-300,31); title.Width=Math.Max(145,header.Width-378); };
            header.Resize += (s,e)=>layoutHeader();
            // Brings the add button above the title in case they overlap at narrow widths.
            layoutHeader(); add.BringToFront();
            layout.Controls.Add(header,0,0);
            status = L((P.locked ? "🔒 Zamknuto · " : "") + "Všechny změny se automaticky ukládají", 9, Muted);
            status.Dock = DockStyle.Fill; layout.Controls.Add(status, 0, 1);
            BuildHero(); BuildTools(); BuildMetrics(); BuildBottom(query);
            // The footnote explains how totals are computed for the project's mode; custom
            // projects get their own hint from MechanicsHint.
            var note = L(P.mode == "custom" ? MechanicsHint(P) : P.mode == "payments" ? "Přehled zahrnuje jen skutečně zapsané platby. Neobsahuje předpis ani nedoplatek." : P.mode == "personal" ? "Zůstatek = příjmy − výdaje. Nastavení najdeš ve svém profilu." : "Společné výdaje se dělí podle podílu. Splátky se započítávají v plné výši.", 8, Muted);
            note.Dock = DockStyle.Fill; layout.Controls.Add(note,0,6);
            // The flag is cleared before layout resumes, so picker events from then on count as
            // user actions.
            rendering=false; main.ResumeLayout(true);
        }
    }
}
