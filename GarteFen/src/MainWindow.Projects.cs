/*
 * Manages projects in the main window: the pinned-project sidebar with drag-to-reorder, project
 * glyphs and colours, date fields, switching, pinning and deleting projects, the sidebar layout,
 * the welcome and items pages, the new-project wizard and the stored sync login. Most changes work
 * on a Logic.Clone of store.Db that is then passed to store.Save, or go through Change, and are
 * followed by RefreshAll. RefreshPinned rebuilds the pinned buttons and then calls ArrangeSidebar.
 * Each rebuilt button gets the drop handlers from ConfigurePinnedDrop and starts drags through
 * BeginPinnedDrag.
 */
namespace GarteFen {
  using System.Windows.Forms;

  public partial class MainWindow : Form {
    /// <summary>
    /// Makes a control a drop target only for data that DragId can read. While dragging it scrolls
    /// the pinned panel near its edges and draws an insertion marker. On drop it passes the project
    /// id and target index to PinnedMoveState.Move. RefreshPinned calls this for every pinned
    /// button, so a drop lands correctly over any button.
    /// </summary>
    void ConfigurePinnedDrop(Control control) {
      control.AllowDrop = true;
      // Foreign drag data gets DragDropEffects.None, so the pointer shows that it cannot be
      // dropped here.
      control.DragEnter += delegate(object s,DragEventArgs e) {
        e.Effect = DragId(e.Data) == null ? DragDropEffects.None :
          DragDropEffects.Move;
      };
      control.DragOver += delegate(object s,DragEventArgs e) {
        if(DragId(e.Data) == null) {
          e.Effect = DragDropEffects.None; return;
        }
        e.Effect = DragDropEffects.Move;
        // e.X and e.Y are screen coordinates. They are converted into pinnedProjects client space
        // even when the event fires on a button, so the edge test, the marker and Insertion all
        // use the same coordinates.
        System.Drawing.Point p = pinnedProjects.PointToClient(
          new System.Drawing.Point(e.X, e.Y));
        // An 18 px band at each edge scrolls the panel: 120 near the top and -120 near the bottom.
        // Each DragOver event that stays in the band scrolls again. Example: client height 200 and
        // p.Y 190 gives 190 > 182, so the call is ScrollPins(-120).
        if(p.Y < 18 || p.Y > pinnedProjects.ClientSize.Height - 18)
          pinnedProjects.ScrollPins(p.Y < 18 ? 120 : -120);
        var buttons = System.Linq.Enumerable.ToList(
          System.Linq.Enumerable.OfType<PinnedButton>(pinnedProjects.Controls));
        int i = Insertion(p);
        // The marker sits 2 px above button i. When i is past the end it sits 2 px below the last
        // button, and with no buttons at y = 2. It is then clamped to between 1 and height - 2.
        // Example: 3 buttons, i = 3, last bottom 112 gives a line at 114.
        int line = i < buttons.Count ? buttons[i].Top - 2 :
          buttons.Count > 0 ? System.Linq.Enumerable.Last(buttons).Bottom + 2 : 2;
        pinnedProjects.Mark(System.Math.Max(1,
          System.Math.Min(pinnedProjects.ClientSize.Height - 2, line)));
      };
      // -1 is the value this code passes to Mark to remove the marker, here and after a drop or
      // drag.
      control.DragLeave += delegate { pinnedProjects.Mark(-1); };
      control.DragDrop += delegate(object s,DragEventArgs e) {
        // The marker is cleared before the id check, so a rejected drop also removes it.
        string id = DragId(e.Data);
        pinnedProjects.Mark(-1);
        if(id == null) return;
        int i = Insertion(pinnedProjects.PointToClient(
          new System.Drawing.Point(e.X, e.Y)));
        // The target index is computed again from the drop point rather than reused from the last
        // DragOver. The move runs through Safe.
        Safe(new PinnedMoveState { id = id, index = i, owner = this }.Move);
      };
    }

    /// <summary>
    /// The payload joins store.Root and the project id with '|' under PinnedFormat. DoDragDrop
    /// blocks until the drag ends. The finally clears the marker even if a drop handler throws, and
    /// it skips this if the panel has been disposed meanwhile.
    /// </summary>
    void BeginPinnedDrag(PinnedButton button) {
      var data = new DataObject(PinnedFormat, store.Root + "|" + button.ProjectId);
      try {
        button.DoDragDrop(data, DragDropEffects.Move);
      } finally {
        if(!pinnedProjects.IsDisposed) pinnedProjects.Mark(-1);
      }
    }

    /// <summary>
    /// Colour checks run in a fixed order: vault, jobs, personal mode, simple loan, then the
    /// default. A vault project that also has jobs therefore gets the vault colour. Payments,
    /// household and custom modes all fall through to the last two cases. The same pairs are used
    /// for the wizard tiles in CreateProjectWizard.
    /// </summary>
    static System.Drawing.Color ProjectIconColor(Project project, bool dark) {
      if(project.vault) return dark ? System.Drawing.Color.FromArgb(103,212,213) :
        System.Drawing.Color.FromArgb(0,105,115);
      if(project.jobs != null) return dark ? System.Drawing.Color.FromArgb(139,180,255) :
        System.Drawing.Color.FromArgb(31,92,193);
      if(project.mode == "personal")
        return dark ? System.Drawing.Color.FromArgb(121,217,164) :
          System.Drawing.Color.FromArgb(32,112,72);
      if(Logic.IsSimpleLoan(project))
        return dark ? System.Drawing.Color.FromArgb(246,194,105) :
          System.Drawing.Color.FromArgb(145,91,10);
      return dark ? System.Drawing.Color.FromArgb(195,159,253) :
        System.Drawing.Color.FromArgb(111,64,163);
    }

    static string ProjectLabel(Project project) {
      // Glyphs follow the same order as the colours, with more modes told apart. The last fallback
      // reuses the household glyph.
      string glyph = project.vault ? "🔒" : project.jobs != null ? "▤" :
        project.mode == "personal" ? "📊" :
        project.mode == "payments" ? "🧾" :
        project.mode == "household" ? "🏠" :
        project.mode == "custom" ? "🧩" :
        Logic.IsSimpleLoan(project) ? "💰" : "🏠";
      // The glyph and name are joined by one space. RefreshPinned splits on the first space to get
      // the glyph back.
      return glyph + " " + project.name;
    }

    void AddProjectHeadingIcon(Control header, Label heading, string glyph,
      System.Drawing.Color color) {
      // The icon label's own text is empty. The glyph is drawn by IconPaintState.Paint, using the
      // colour it was given.
      Label icon = L("", 20f, color);
      icon.SetBounds(0, heading.Top, 43, heading.Height);
      icon.Font = new System.Drawing.Font("Segoe MDL2 Assets", 20f);
      icon.Paint += new IconPaintState { icon = icon, glyph = glyph, color = color }.Paint;
      // The 43 px icon column plus a 6 px gap puts the heading at x = 49.
      heading.Left = 49;
      header.Controls.Add(icon);
    }

    string ProjectDateCaption() {
      // A null or empty start date gives no caption.
      if(P.startDate == null || P.startDate == "") return "";
      // Stored dates must be yyyy-MM-dd, the format ReadProjectDate writes. ParseExact throws on
      // anything else. The result is shown as day. month. year after the separator and "od".
      return "  ·  od " + System.DateTime.ParseExact(P.startDate,
        "yyyy-MM-dd",
        System.Globalization.CultureInfo.InvariantCulture).ToString("d. M. yyyy");
    }

    static TextBox ProjectDateField(EditDialog dialog, string mode, string value) {
      System.DateTime date;
      // Only the modes "loan" and "custom" get the loan-date label. Every other mode, including
      // "", gets the start-date label.
      string label = mode == "loan" || mode == "custom" ?
        "Datum půjčky (volitelné)" : "Datum zahájení projektu (volitelné)";
      // A value EditableDate cannot parse leaves the field blank instead of failing.
      return dialog.TextField(label, EditableDate.TryParse(value, out date) ?
        date.ToString("d. M. yyyy") : "", false, false);
    }

    /// <summary>
    /// Reverses ProjectDateField. A blank field gives "", meaning no date. Unparseable text throws
    /// a message for the user, and valid input is stored as invariant yyyy-MM-dd.
    /// </summary>
    static string ReadProjectDate(TextBox field) {
      if(string.IsNullOrWhiteSpace(field.Text)) return "";
      System.DateTime date;
      if(!EditableDate.TryParse(field.Text, out date))
        throw new System.Exception("Zadej datum ve tvaru den.měsíc.rok.");
      return date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// An unknown id returns without saving or refreshing. Saving happens only when the selection
    /// actually changes. Re-clicking the current project still resets jobCustomerId and the
    /// workspace to "overview" and refreshes.
    /// </summary>
    void SwitchProject(string id) {
      Database next = Logic.Clone(store.Db);
      if(!System.Linq.Enumerable.Any(next.projects, delegate(Project p) { return p.id == id; })) return;
      if(next.selected != id) {
        next.selected = id;
        store.Save(next);
      }
      jobCustomerId = null;
      workspace = "overview";
      RefreshAll();
    }

    void TogglePinned() {
      Database db = Logic.Clone(store.Db);
      // The flag is flipped from P but written to the clone's selected project, which is what gets
      // saved.
      Selected(db).pinned = !P.pinned;
      if(Selected(db).pinned) {
        // When pinning, the other pinned projects are renumbered 1..n in PinnedProjects order and
        // this one becomes n + 1, so the order has no gaps. Example: others at 2 and 5 become 1
        // and 2, and the new pin is 3. Unpinning leaves all pinOrder values unchanged.
        var pinned = System.Linq.Enumerable.ToList(
          System.Linq.Enumerable.Where(Logic.PinnedProjects(db), delegate(Project p) {
            return p.id != P.id;
          }));
        for(int i = 0; i < pinned.Count; i++) pinned[i].pinOrder = i + 1;
        Selected(db).pinOrder = pinned.Count + 1;
      }
      store.Save(db);
      RefreshAll();
    }

    void RefreshPinned() {
      if(pinnedProjects == null) return;
      // ToArray takes a snapshot first, because disposing a control removes it from the Controls
      // collection being enumerated.
      foreach(Control control in System.Linq.Enumerable.ToArray(
        System.Linq.Enumerable.OfType<PinnedButton>(pinnedProjects.Controls)))
        control.Dispose();
      var projects = Logic.PinnedProjects(store.Db);
      // The panel is hidden when there is no real project or nothing is pinned.
      pinnedProjects.Visible = HasProject && projects.Count > 0;
      foreach(Project project in projects) {
        // The id is copied into a local per iteration, so each Click handler switches to its own
        // project.
        string projectId = project.id;
        // Width 182 and, below, height 34 plus a 5 px bottom margin set the 39 px row pitch that
        // ArrangeSidebar assumes.
        var button = new PinnedButton{Text = "★ " + project.name,
          NavigationGlyph = ProjectLabel(project).Split(new[] { ' ' },
            2)[0], LightIconColor = ProjectIconColor(project, false),
          DarkIconColor = ProjectIconColor(project, true),
          Width = 182, ProjectId = projectId,
          StartDrag = BeginPinnedDrag, AccessibleName =
            project.name + ", připnutý projekt"};
        button.Click += delegate { SwitchProject(projectId); };
        ConfigurePinnedDrop(button);
        button.NavigationItem = true;
        button.Quiet = true;
        button.Active = project.id == store.Db.selected;
        button.Height = 34; button.Margin = new Padding(0, 0, 0, 5);
        button.MouseWheel += delegate(object s,MouseEventArgs e) { pinnedProjects.ScrollPins(e.Delta); };
        pinnedProjects.Controls.Add(button);
      }
      ArrangeSidebar();
    }

    /// <summary>
    /// Lays out the sidebar from the bottom up. Help goes near the bottom or above the sync button,
    /// and the nav stack ends above help. The pinned panel gets as many whole rows as fit above
    /// that stack. Nav buttons are then placed below the pinned panel or project list if that is
    /// lower. Before the handle exists the DPI scale stays 1.
    /// </summary>
    void ArrangeSidebar() {
      if(sidebar == null || pinnedProjects == null || projectList == null) return;
      bool pinnedVisible = HasProject && System.Linq.Enumerable.Any(
        store.Db.projects, delegate(Project p) { return p.pinned; });
      float scale = 1f; if(IsHandleCreated) using(var g = CreateGraphics()) scale = g.DpiX / 96f;
      int pinnedCount = System.Linq.Enumerable.Count(
        store.Db.projects, delegate(Project p) { return p.pinned; });
      // The row pitch is the first pinned button's height plus its 5 px margin. The fallback 39
      // matches the sizes RefreshPinned gives buttons.
      int pinnedSpace = System.Linq.Enumerable.FirstOrDefault(
        System.Linq.Enumerable.Select(
          System.Linq.Enumerable.OfType<PinnedButton>(pinnedProjects.Controls),
          delegate(PinnedButton b) { return b.Height + 5; }));
      if(pinnedSpace == 0) pinnedSpace = 39;
      int spacing = (int)System.Math.Round(6 * scale);
      int bottomMargin = (int)System.Math.Round(10 * scale);
      NiceButton help = navButtons["help"];
      help.Top = sidebar.ClientSize.Height -
        (int)System.Math.Round(110 * scale) - help.Height;
      // With sync on, the sync button is 34 px tall and sits 42 px above the profile badge. Help
      // moves 10 px above it, replacing the scaled bottom offset.
      if(syncButton != null && SyncEnabled) {
        syncButton.SetBounds(profileBadge.Left,
          profileBadge.Top - 42, profileBadge.Width, 34);
        help.Top = syncButton.Top - help.Height - 10;
      }
      // Skips help, and jobs while jobs are disabled. This is the same set the placement loop
      // below skips, so the computed height matches what is placed.
      int navHeight = System.Linq.Enumerable.Sum(System.Linq.Enumerable.Select(
        System.Linq.Enumerable.Where(navButtons, delegate(
          System.Collections.Generic.KeyValuePair<string,NiceButton> item) {
            return item.Key != "help" && (item.Key != "jobs" || store.Db.jobs.enabled);
          }),
        delegate(System.Collections.Generic.KeyValuePair<string,NiceButton> item) {
          return item.Value.Height + spacing;
        })) + bottomMargin;
      int navTop = help.Top - (int)System.Math.Round(38 * scale) - navHeight;
      int pinnedLimit = navTop - pinnedProjects.Top -
        (int)System.Math.Round(24 * scale);
      // Example: pinnedLimit 200 and pitch 39 fit 200 / 39 = 5 rows. With 3 pinned the height is
      // min(3, 5) * 39 = 117. Max(1, ...) keeps at least one row when space is tight, and the
      // height is 0 when the panel is hidden.
      pinnedProjects.Height = pinnedVisible ?
        System.Math.Min(pinnedCount, System.Math.Max(1, pinnedLimit /
          pinnedSpace)) * pinnedSpace : 0;
      pinnedProjects.Arrange();
      // The nav block starts at navTop, but never closer than 24 scaled px below the pinned panel,
      // or below the project list when no pins show.
      int navY = System.Math.Max(navTop, pinnedVisible ? pinnedProjects.Bottom +
        (int)System.Math.Round(24 * scale) : projectList.Bottom +
        (int)System.Math.Round(24 * scale));
      foreach(var entry in navButtons) {
        if(entry.Key == "help" || (entry.Key == "jobs" && !store.Db.jobs.enabled)) continue;
        // The "new" entry gets an extra bottomMargin gap above it. Buttons stack in navButtons
        // enumeration order.
        if(entry.Key == "new") navY += bottomMargin;
        entry.Value.Top = navY;
        navY += entry.Value.Height + spacing;
      }
    }

    /// <summary>
    /// Does nothing without a project or on a locked one. A jobs project with any issued invoice is
    /// refused with a message. A backup is taken before the removal. Selection falls to the first
    /// remaining project, or "" when none remain.
    /// </summary>
    void DeleteSelectedProject() {
      if(!HasProject || P.locked) return;
      if(P.jobs != null && System.Linq.Enumerable.Any(P.jobs.customers,
          delegate(JobCustomer c) { return c.invoices.Count > 0; }))
        throw new System.Exception("Projekt obsahuje vystavené faktury a patří do archivu.");
      store.Backup("", "Pred-smazanim-projektu");
      workspace = "overview";
      Change(delegate(Database d) {
        d.projects.RemoveAll(delegate(Project p) { return p.id == d.selected; });
        d.selected = d.projects.Count == 0 ? "" : d.projects[0].id;
      }, false);
    }

    /// <summary>
    /// Edits the current project in one dialog. The opening income field shows P.open.loan and the
    /// expenses field shows P.open.a. Choosing delete routes to DeleteSelectedProject instead of
    /// storing the edits.
    /// </summary>
    void PersonalSettings() {
      if(P.locked) return;
      using(EditDialog form = new EditDialog("Nastavení osobního projektu", 540)) {
        TextBox name = form.TextField("Název projektu", P.name, false, false);
        TextBox date = ProjectDateField(form, P.mode, P.startDate);
        TextBox title = form.TextField("Nadpis zůstatku", P.title, false, false);
        TextBox income = form.TextField("Počáteční zůstatek / příjmy (" +
          Logic.CurrencyUnit(P.currency) + ")",
          Logic.DecimalText(P.open.loan), false, false);
        TextBox expenses = form.TextField("Počáteční výdaje (" +
          Logic.CurrencyUnit(P.currency) + ")",
          Logic.DecimalText(P.open.a), false, false);
        ProjectCategoryButton(form);
        form.DeleteButton("Smazat projekt");
        CreateProjectState state = new CreateProjectState { name = name, date = date,
          title = title, income = income, expenses = expenses, owner = this };
        // Name and balance title must be non-blank before CreateProjectState.Check is consulted.
        form.Validator = delegate {
          if(string.IsNullOrWhiteSpace(name.Text) ||
              string.IsNullOrWhiteSpace(title.Text)) return false;
          return state.Check();
        };
        form.ProjectDesign("Upravit projekt", P.name +
          " · údaje, počáteční stav a kategorie na jednom místě.");
        if(form.ShowDialog(this) != DialogResult.OK) return;
        if(form.Action == "delete") { DeleteSelectedProject(); return; }
        Change(state.Store, false);
      }
    }

    /// <summary>
    /// Needs at least one project and that the database is not a Logic.Placeholder.
    /// </summary>
    bool HasProject {
      get {
        return store.Db.projects.Count > 0 && !Logic.Placeholder(store.Db);
      }
    }

    void RenderWelcome() {
      TableLayoutPanel page = PageBase("Vítej, " + store.Db.profileName,
        "Začni projektem, který chceš spravovat.", "← Přehled", null);
      Panel host = new Panel { Dock = DockStyle.Fill };
      page.Controls.Add(host, 0, 1);
      RoundPanel card = new RoundPanel { Width = 740, Height = 310,
        Padding = new Padding(32) };
      host.Controls.Add(card);
      // The card is centered horizontally, at most 740 px wide and a third of the way down (see
      // CardCenterState). Its width never drops below 1 px.
      CardCenterState center = new CardCenterState { host = host, card = card };
      // The arrange delegate is stored back into the state object before use. It is also called
      // once now, so the card is placed before any resize happens.
      System.Action arrange = center.Arrange; center.arrange = arrange;
      host.Resize += center.Resize;
      arrange();
      Label title = L("Tvůj první projekt", 24f, Ink, true);
      title.Dock = DockStyle.Top; title.Height = 60;
      Label detail = L("Vyber Rozpočet, Půjčku nebo Vlastní projekt. Vlastní projekt se hodí " +
        "třeba pro dělení výdajů nebo evidenci zaplacených záloh.", 12f, Muted);
      detail.Dock = DockStyle.Fill;
      NiceButton create = B("+ Vytvořit projekt", 240, NewProject, true, false);
      create.Dock = DockStyle.Bottom; create.Height = 48;
      card.Controls.Add(detail); card.Controls.Add(title); card.Controls.Add(create);
      main.ResumeLayout(true);
    }

    /// <summary>
    /// Step one picks a type, where indices 0–4 are budget, loan, custom, jobs and vault. Jobs and
    /// vault are handed to their own creators. Custom adds a feature step that builds the bitmask
    /// state.active. Budget, loan and custom then fill a details form committed by
    /// Change(presetState.Commit, true). Cancelling any step returns without changes.
    /// </summary>
    void CreateProjectWizard() {
      int preset;
      PresetTileState state = new PresetTileState { owner = this };
      using(EditDialog picker = new EditDialog("Nový projekt", 480)) {
        ProjectTypePickerState dialogState = new ProjectTypePickerState { picker = picker };
        System.Drawing.Rectangle working =
          Screen.FromControl(this).WorkingArea;
        picker.Width = System.Math.Min(980, working.Width - 32);
        picker.AddExtra("", new Label { Text = "S čím chceš začít?",
          Font = new System.Drawing.Font("Segoe UI", 23f, System.Drawing.FontStyle.Bold),
          ForeColor = Ink }, 54);
        // The hidden combo holds the chosen index. Its order, and that of the tiles, must match
        // the preset numbers tested after the dialog closes.
        ComboBox type = picker.Choice("Typ projektu", new string[] { "📊 Rozpočet",
          "💰 Půjčka", "🧩 Vlastní projekt", "Zakázky", "Trezor hesel" }, 0, false);
        picker.SetFieldVisible(type, false);
        TableLayoutPanel options = new TableLayoutPanel { Dock = DockStyle.Fill,
          Margin = Padding.Empty };
        var tiles = new ProjectPresetTile[] {
          new ProjectPresetTile("Rozpočet", "Příjmy, výdaje a zůstatek.", "\uE9D9"),
          new ProjectPresetTile("Půjčka", "Půjčená částka a splátky.", "\uE8C7"),
          new ProjectPresetTile("Vlastní projekt", "Kombinace funkcí podle tebe.", "\uE713"),
          new ProjectPresetTile("Zakázky", "Zákazníci, práce a fakturace.", "\uE8A5"),
          new ProjectPresetTile("Trezor hesel", "Místní šifrovaný trezor.", "\uE72E") };
        ProjectTypeChoiceState choiceState = new ProjectTypeChoiceState {
          dialogState = dialogState, state = state, type = type, options = options, tiles = tiles };
        choiceState.arrange = choiceState.Layout;
        // The colour arrays are indexed like the tiles. They reuse ProjectIconColor's pairs for
        // personal, simple loan, default, jobs and vault.
        var lightColors = new System.Drawing.Color[] { System.Drawing.Color.FromArgb(32,112,72),
          System.Drawing.Color.FromArgb(145,91,10), System.Drawing.Color.FromArgb(111,64,163),
          System.Drawing.Color.FromArgb(31,92,193), System.Drawing.Color.FromArgb(0,105,115) };
        var darkColors = new System.Drawing.Color[] { System.Drawing.Color.FromArgb(121,217,164),
          System.Drawing.Color.FromArgb(246,194,105), System.Drawing.Color.FromArgb(195,159,253),
          System.Drawing.Color.FromArgb(139,180,255), System.Drawing.Color.FromArgb(103,212,213) };
        for(int i = 0; i < tiles.Length; i++) {
          int choice = i;
          tiles[i].LightIconColor = lightColors[i];
          tiles[i].DarkIconColor = darkColors[i];
          tiles[i].Dock = DockStyle.Fill;
          tiles[i].Margin = new Padding(4, 0, 4, 8);
          tiles[i].Selected = i == 0;
          // Setting SelectedIndex to a new value also fires the combo's SelectedIndexChanged
          // handlers, including choiceState.Sync. The tile highlight and accept button are updated
          // here directly as well.
          tiles[i].Click += delegate {
            type.SelectedIndex = choice;
            for(int other = 0; other < tiles.Length; other++)
              tiles[other].Selected = other == choice;
            ((Control)picker.AcceptButton).Enabled = true;
          };
        }
        type.SelectedIndexChanged += delegate {
          ((Control)picker.AcceptButton).Enabled = true;
        };
        type.SelectedIndexChanged += choiceState.Sync;
        picker.AddExtra("", options, 164);
        picker.Info("Přednastavené typy ti usnadní začátek. Funkce můžeš později " +
          "upravit u každého projektu.");
        ((Control)picker.AcceptButton).Text = "Pokračovat";
        options.SizeChanged += choiceState.Resize;
        // The two-column layout is applied first. The size is then clamped to the working area
        // minus 48 px, but not below 400×430, and centred with at least 24 px inset. Example: a
        // 1366 px wide area and a 980 px picker give left = area.Left + 193.
        picker.Load += delegate {
          choiceState.TwoColumns(picker, System.EventArgs.Empty);
          Screen current = Screen.FromControl(picker);
          System.Drawing.Rectangle area = current.WorkingArea;
          int width = System.Math.Max(400, System.Math.Min(area.Width - 48, picker.Width));
          int height = System.Math.Max(430, System.Math.Min(area.Height - 48, picker.Height));
          if(width != picker.Width || height != picker.Height)
            picker.Size = new System.Drawing.Size(width, height);
          picker.Left = area.Left + System.Math.Max(24, (area.Width - picker.Width) / 2);
          picker.Top = area.Top + System.Math.Max(24, (area.Height - picker.Height) / 2);
        };
        if(picker.ShowDialog(this) != DialogResult.OK) return;
        preset = type.SelectedIndex;
      }
      if(preset == 3) CreateJobsProject();
      else if(preset == 4) CreateVaultProject();
      else {
        // Preset 1 (loan) takes the loan mechanic. For preset 2 this value is replaced by
        // state.active from the feature step.
        int active = preset == 0 ? Logic.BudgetMechanic : Logic.LoanMechanic;
        if(preset == 2) {
          using(EditDialog features = new EditDialog("Vlastní projekt · 1 ze 2", 740)) {
            features.Height = 610;
            ((Control)features.AcceptButton).Text = "Pokračovat";
            Label choose = L("Co chceš v projektu sledovat?", 17f, Ink, true);
            features.AddExtra("", choose, 34);
            ProjectWizardState wizardState = new ProjectWizardState { wizard = features };
            ProjectMechanismsState mechanisms = new ProjectMechanismsState {
              wizardState = wizardState, state = state };
            // The linked choice is created after the feature cards. It is attached to the
            // mechanisms state and starts hidden.
            ComboBox linked = null;
            var featureChoices = new System.Tuple<int,string,string>[] {
              System.Tuple.Create(Logic.BudgetMechanic, "📊  Rozpočet", "Příjmy, výdaje a zůstatek."),
              System.Tuple.Create(Logic.LoanMechanic, "💰  Půjčka", "Půjčená částka a splátky."),
              System.Tuple.Create(Logic.ExpenseMechanic, "🤝  Společné výdaje", "Rozděl náklady mezi účastníky."),
              System.Tuple.Create(Logic.PaymentMechanic, "🧾  Samostatné platby",
                "Vlastní evidence samostatných plateb.") };
            for(int i = 0; i < featureChoices.Length; i++) {
              var feature = featureChoices[i];
              RoundPanel option = new RoundPanel { Padding = Padding.Empty, Radius = 12 };
              Label label = L(feature.Item2, 11f, Ink, true);
              label.SetBounds(14, 7, 320, 24);
              Label detail = L(feature.Item3, 9f, Muted);
              detail.SetBounds(14, 32, 320, 22);
              FeatureSwitch toggle = new FeatureSwitch { Cursor = System.Windows.Forms.Cursors.Hand,
                TabStop = true };
              toggle.AccessibleName = feature.Item2;
              ProjectMechanismChoiceState toggleState = new ProjectMechanismChoiceState {
                featureState = new ProjectFeatureState { feature = feature }, state = mechanisms,
                wizardState = wizardState, presetState = state, card = option, toggle = toggle };
              toggle.Click += toggleState.Toggle;
              option.Controls.Add(label); option.Controls.Add(detail); option.Controls.Add(toggle);
              option.Resize += delegate { if(toggle.Width > 0) option.Invalidate(); };
              option.Resize += toggleState.Layout;
              features.AddExtra("", option, 60);
            }
            linked = features.Choice("Jak sledovat vyrovnání výdajů", new string[] {
              "Sledovat zvlášť", "Započítat do dluhu" }, 0, false);
            mechanisms.link = linked;
            features.SetFieldVisible(linked, false);
            ((Control)features.AcceptButton).Enabled = false;
            features.Validator = mechanisms.Check;
            if(features.ShowDialog(this) != DialogResult.OK) return;
            active = state.active;
          }
        }
        // The flags decide which fields the details form shows.
        bool hasLoan = (active & Logic.LoanMechanic) != 0;
        bool hasShared = (active & Logic.ExpenseMechanic) != 0;
        bool hasBudget = (active & Logic.BudgetMechanic) != 0;
        bool hasPayments = (active & Logic.PaymentMechanic) != 0;
        state.preset = preset; state.hasPayments = hasPayments;
        using(EditDialog form = new EditDialog(preset == 2 ? "Vlastní projekt · 2 ze 2" :
            "Údaje projektu", 560)) {
          ProjectCurrencyState currencyState = new ProjectCurrencyState { form = form };
          TextBox name = form.TextField("Název projektu", "", false, false);
          // Index -1 starts with no currency selected.
          ComboBox selectedCurrency = form.Choice("Měna projektu", new string[] {
            "CZK — česká koruna", "EUR — euro" }, -1, true);
          // Person fields appear only with loan or shared expenses. Their labels depend on whether
          // a loan is active, and the first defaults to the profile name. Absent fields are null
          // in ProjectPresetState.
          TextBox firstPerson = hasLoan || hasShared ? form.TextField(
            hasLoan ? "Kdo půjčil" : "První účastník",
            store.Db.profileName, false, false) : null;
          TextBox secondPerson = hasLoan || hasShared ? form.TextField(
            hasLoan ? "Kdo si půjčil" : "Druhý účastník",
            "", false, false) : null;
          TextBox opening = hasLoan ? form.TextField("Počáteční půjčka",
            "0", false, false) : null;
          TextBox budgetOpening = hasBudget ? form.TextField("Počáteční zůstatek rozpočtu",
            "0", false, false) : null;
          // The mode passed is "loan" or "", never "custom". So a custom project without a loan
          // gets the start-date label here.
          TextBox date = ProjectDateField(form, hasLoan ? "loan" : "", "");
          TextBox payment = hasPayments ? form.TextField("Název samostatné platby (volitelné)",
            "", false, false) : null;
          ProjectPresetState presetState = new ProjectPresetState {
            currencyState = currencyState, state = state, name = name,
            currency = selectedCurrency, first = firstPerson, second = secondPerson,
            opening = opening, budgetOpening = budgetOpening, date = date, payment = payment };
          // Each opening field is relabelled with the unit of the chosen currency.
          selectedCurrency.SelectedIndexChanged += presetState.Currency;
          form.Validator = presetState.Validate;
          form.ProjectDesign(preset == 2 ? "Tvůj vlastní projekt" : "Vytvořit projekt",
            preset == 2 ? "Krok 2 ze 2 · doplň údaje pro vybrané funkce." :
            preset == 0 ? "Rozpočet · příjmy, výdaje a přehled o penězích." :
            "Půjčka · částka, účastníci a splátky.");
          if(form.ShowDialog(this) != DialogResult.OK) return;
          workspace = "overview";
          Change(presetState.Commit, true);
        }
      }
    }

    void RenderItems() {
      if(P.locked) { RenderLocked(); return; }
      // The filter comes from the current search box, or "" when there is none. It is then passed
      // to BuildBottom.
      string sourceFilter = search == null ? "" : search.Text;
      TableLayoutPanel page = PageBase("Položky", P.name +
        " · všechny platby, výdaje a jejich poznámky.", "← Přehled", null);
      // Five absolute rows of height 0 come before one row that takes all remaining height.
      layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1,
        RowCount = 6 };
      for(int i = 0; i < 5; i++)
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 0F));
      layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
      Panel host = new Panel { Dock = DockStyle.Fill };
      page.Controls.Add(host, 0, 1);
      NiceButton addItem = B("+ Přidat položku", 180, delegate { EditEntry(null, null, 0L); }, true, true);
      addItem.Dock = DockStyle.Top; addItem.Height = 42;
      host.Controls.Add(layout);
      host.Controls.Add(addItem);
      BuildBottom(sourceFilter);
      main.ResumeLayout(true);
    }

    Control ProfileRow(string title, string detail, string action,
      System.Action click, bool primary = false) {
      // An 80 px card with the action button docked right. The text table has a 27 px title row,
      // the detail fills the rest, and 20 px right padding keeps text off the button.
      RoundPanel row = new RoundPanel { Height = 80, Dock = DockStyle.Top,
        Padding = new Padding(18, 12, 18, 12),
        Margin = new Padding(0, 0, 0, 10), Radius = 12 };
      NiceButton button = B(action, 210, click, primary, false);
      button.Dock = DockStyle.Right; button.Height = 38;
      TableLayoutPanel text = new TableLayoutPanel { Dock = DockStyle.Fill,
        RowCount = 2, ColumnCount = 1, Padding = new Padding(0, 0, 20, 0) };
      text.RowStyles.Add(new RowStyle(SizeType.Absolute, 27F));
      text.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
      Label titleLabel = L(title, 12f, Ink, true); titleLabel.Dock = DockStyle.Fill;
      text.Controls.Add(titleLabel, 0, 0);
      Label detailLabel = L(detail, 9f, Muted); detailLabel.Dock = DockStyle.Fill;
      text.Controls.Add(detailLabel, 0, 1);
      row.Controls.Add(text); row.Controls.Add(button);
      return row;
    }

    string SyncLoginPath => System.IO.Path.Combine(store.Root, "sync-login.dat");

    /// <summary>
    /// The login is encoded by Logic.Encode and turned into UTF-8. It is encrypted with DPAPI in
    /// CurrentUser scope with no extra entropy, so only the same Windows user can decrypt it. It is
    /// then written as base64 through Store.Atomic. Taking the folder as a parameter lets this
    /// static method work without a window instance.
    /// </summary>
    internal static void SaveSyncLogin(string folder, SyncLogin login) {
      byte[] protectedText = System.Security.Cryptography.ProtectedData.Protect(
        System.Text.Encoding.UTF8.GetBytes(Logic.Encode(login)), null,
        System.Security.Cryptography.DataProtectionScope.CurrentUser);
      Store.Atomic(System.IO.Path.Combine(folder, "sync-login.dat"),
        System.Convert.ToBase64String(protectedText));
    }

    static System.Net.Http.HttpClient SyncAccountClient() {
      // Redirects and cookies are off, only TLS 1.2 is allowed and the timeout is 30 s. Buffered
      // responses over 4096 bytes fail with an exception. The caller owns and disposes the client.
      var client = new System.Net.Http.HttpClient(
        new System.Net.Http.HttpClientHandler {
          AllowAutoRedirect = false, UseCookies = false,
          SslProtocols = System.Security.Authentication.SslProtocols.Tls12
        }) { Timeout = System.TimeSpan.FromSeconds(30) };
      client.MaxResponseContentBufferSize = 4096;
      return client;
    }

    void ForgetSyncLogin() {
      // File.Delete does not throw when the file is absent, so forgetting works even if only one
      // of the two files exists.
      System.IO.File.Delete(SyncLoginPath);
      System.IO.File.Delete(SyncLoginPath + ".previous");
    }
  }
}
