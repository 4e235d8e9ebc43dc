/*
 * Builds the legacy jobs screens and dialogs of the main window: adding a customer, a customer's
 * page with per-currency balances, the pinned-customer buttons with drag reordering, the job-lines
 * grid with tick-box picking, job presets, and a customer picker that also offers directory
 * contacts. Each screen is a WinForms control tree built in one method, with local closures
 * holding its state, such as the picked-row count or the selected item. Changes are written
 * through SaveJobs with a lambda that edits the jobs data and, where needed, a second one for
 * settings. Many of these methods open one another, so the picker leads to AddCustomer,
 * EditJobLine or OpenJobCustomer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace GarteFen
{
    public partial class MainWindow
    {
        // Small builders for the dialogs of this file, which add their controls to dialog.Fields.
        static readonly string[] CurrencyUnits = { "CZK", "EUR" };
        /// <summary>The database-wide jobs, as opposed to a project's.</summary>
        bool OwnContext { get { return !ProjectJobs; } }
        /// <summary>
        /// Billing fields, due days, pinning and contact saving are only offered for project jobs,
        /// so this is true exactly when OwnContext is false.
        /// </summary>
        bool BillingCustomerSelection() { return ProjectJobs; }
        /// <summary>
        /// A width of 0 or less keeps the TextBox default width; the label text only goes into
        /// AccessibleName here.
        /// </summary>
        static TextBox Field(string label, int width, string value = "") { var box = new TextBox { Text = value, AccessibleName = label }; if (width > 0) box.Width = width; return box; }
        static CheckBox Check(string text) { return new CheckBox { Text = text, AutoSize = true }; }
        /// <summary>
        /// Clamps the selection to the last item, e.g. 4 items with selected 9 gives index 3; a
        /// negative index such as -1 from a failed IndexOf stays unselected, and an empty list also
        /// ends at -1.
        /// </summary>
        static ComboBox Choice(string[] items, int selected) { var combo = new RoundedCombo(); combo.Items.AddRange(items); combo.SelectedIndex = Math.Min(selected, items.Length - 1); return combo; }
        /// <summary>
        /// The width is the measured text width in the window font plus a fixed 70.
        /// </summary>
        NiceButton ActionButton(string text, string glyph, Action click) { var button = B(text, TextWidth(text, Font) + 70, click); button.IconGlyph = glyph; return button; }
        /// <summary>Shows a built jobs body as the page.</summary>
        void JobWorkspace(TableLayoutPanel body) { var page = PageBase(ActiveJobs.title, "", null, null); page.Controls.Add(body, 0, 1); main.ResumeLayout(true); }
        /// <summary>A customer made from a directory contact; saved at once when save is set.</summary>
        JobCustomer CreateJobCustomer(string name, BillingParty party, int dueDays, bool save)
        {
            // The customer is built without an id, so the lookup below relies on the id it carries
            // from construction.
            var customer = new JobCustomer { name = name, billing = party, dueDays = dueDays };
            if (!save) return customer;
            SaveJobs(jobs => jobs.customers.Add(customer), null);
            // Returns the instance found in ActiveJobs after the save rather than the local
            // object; Single throws if the id matches no customer or more than one.
            return ActiveJobs.customers.Single(c => c.id == customer.id);
        }

        void AddCustomer()
        {
            // OwnContext and BillingCustomerSelection are opposites, so a dialog has either the
            // own-rate box or the billing block, never both.
            bool ownRateOptionVisible = OwnContext;
            bool hasBilling = BillingCustomerSelection();
            // Size traced for the two reachable cases: database-wide jobs give 470 by 178, project
            // jobs give 480 by 138 + 366 = 504 for the billing block.
            var dialog = new EditDialog(OwnContext ? "Nový zákazník" : "Nový zákazník v projektu") { Width = ownRateOptionVisible ? (hasBilling ? 520 : 470) : (hasBilling ? 480 : 430), Height = (ownRateOptionVisible ? 178 : 138) + (hasBilling ? 366 : 0) };
            TextBox name = null;
            dialog.Fields.Controls.Add(name = Field("Jméno zákazníka nebo firmy", 0));
            CheckBox ownRate = null;
            if (ownRateOptionVisible) dialog.Fields.Controls.Add(ownRate = new CheckBox { Text = "Vlastní hodinová sazba", AutoSize = true });
            TextBox rate = Field("Hodinová sazba bez DPH (Kč)", 0);
            TextBox rateEur = Field("Hodinová sazba bez DPH (€)", 0);
            dialog.Fields.Controls.Add(rate);
            dialog.Fields.Controls.Add(rateEur);
            TextBox due = null;
            CheckBox saveContact = null;
            CheckBox pinned = null;
            Func<BillingParty> readBilling = null;
            if (hasBilling)
            {
                BillingParty editedParty = new BillingParty();
                // readBilling is kept so the billing party is read from the fields only when the
                // dialog is accepted.
                readBilling = BillingFields(dialog, editedParty, ""); saveContact = dialog.Check("Uložit zákazníka také do adresáře", true);
                // Due days default to 14 and are checked later to lie between 0 and 365.
                dialog.Fields.Controls.Add(due = Field("Splatnost (dny)", 0, "14"));
                dialog.Fields.Controls.Add(pinned = Check("Připnout zákazníka"));
            }
            if (ownRate != null)
            {
                // custom keeps what the user typed, so unticking and ticking again brings back
                // their own rate instead of the default.
                string custom = rate.Text;
                // When own rate is off, the box turns read-only and shows the supplier's default
                // rate, or stays empty when that default is 0; when on, the saved custom text
                // returns and the box becomes editable.
                Action updateRate = delegate
                {
                    rate.ReadOnly = !ownRate.Checked;
                    if (ownRate.Checked) rate.Text = custom;
                    else
                    {
                        custom = rate.Text;
                        long defaultRate = store.Db.billing.defaultHourlyRate;
                        rate.Text = defaultRate == 0 ? "" : Logic.DecimalText(defaultRate);
                    }
                    dialog.SetFieldLabel(rate, ownRate.Checked ? "Hodinová sazba bez DPH (Kč)" : "Hodinová sazba dodavatele bez DPH (Kč)");
                };
                ownRate.CheckedChanged += delegate { updateRate(); };
                // Runs once at start with the box unticked, so the dialog opens showing the
                // default rate and custom holds the empty initial text.
                updateRate();
            }
            // The id is made before the dialog opens so the saved customer and the optional
            // directory contact share it; PickJobCustomer later uses this shared id to hide
            // contacts that already are customers.
            var id = "customer-" + Guid.NewGuid().ToString("N");
            long hourlyRate = 0, hourlyRateEur = 0;
            BillingParty billing = null;
            int days = 0;
            // Validation step on accept; each failing check throws with a message for the user,
            // and the values it sets are captured for the save below.
            dialog.RegisterStep(delegate
            {
                if (string.IsNullOrWhiteSpace(name.Text)) throw new Exception("Zadej jméno zákazníka nebo firmy.");
                hourlyRateEur = string.IsNullOrWhiteSpace(rateEur.Text) ? 0 : Logic.Money(rateEur.Text);
                // The rate is stored only when there is no own-rate option or it is ticked; with
                // the box unticked the default shown in the field is not saved and the customer
                // rate stays 0.
                hourlyRate = (ownRate == null || ownRate.Checked) && !string.IsNullOrWhiteSpace(rate.Text) ? Logic.Money(rate.Text) : 0;
                if (ownRate != null && ownRate.Checked && hourlyRate <= 0) throw new Exception("Zadej kladnou vlastní hodinovou sazbu.");
                if (hasBilling)
                {
                    billing = readBilling();
                    billing.Validate(false);
                    // Parses due days; e.g. "30" passes, while "-1", "400" or "abc" throw.
                    if (!int.TryParse(due.Text, out days) || days < 0 || days > 365) throw new Exception("Zadej splatnost mezi 0 a 365 dny.");
                }
                return true;
            });
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // The first lambda edits the jobs data: it removes the customer for a delete action,
            // otherwise finds or adds the customer by the prepared id and writes name, rates and,
            // for project jobs, billing, due days and pin.
            SaveJobs(jobs =>
            {
                if (dialog.Action == "delete") { jobs.customers.RemoveAll(c => c.id == id); return; }
                var customer = jobs.customers.FirstOrDefault(c => c.id == id);
                if (customer == null) jobs.customers.Add(customer = new JobCustomer { id = id });
                customer.name = name.Text.Trim();
                customer.rate = hourlyRate; customer.rateEur = hourlyRateEur;
                if (hasBilling) { customer.billing = billing; customer.dueDays = days; customer.pinned = pinned.Checked; }
            }, settings =>
            {
                // The settings lambda stores the billing party as a directory contact only when
                // the box was shown and ticked and the action is not delete.
                if (dialog.Action != "delete" && saveContact != null && saveContact.Checked) StoreBillingContact(settings, new BillingContact { id = id, party = billing, dueDays = days });
            });
        }

        /// <summary>
        /// With a null customer this builds the overview of all customers, showing their summed
        /// balances and pinned buttons; with a customer it shows that customer's balances and
        /// job-lines grid.
        /// </summary>
        void OpenJobCustomerLegacy(JobCustomer customer)
        {
            // Three rows: header of 48, balance strip starting at 58 and grown by its Layout
            // handler, and the remaining space for the grid or pinned buttons.
            var body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(0, 8, 0, 0) };
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var header = new Panel { Dock = DockStyle.Fill };
            var title = new Label { Text = customer == null ? "Práce" : customer.name, AutoEllipsis = true, Left = 0, Top = 10, Height = 30 };
            var projectActions = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Top = 4 };
            // On the overview the first button goes to the overview section; on a customer page it
            // clears jobCustomerId and refreshes, which returns to the customer list.
            projectActions.Controls.Add(ActionButton(customer == null ? "Přehled" : "Zpět", "\uE72B", delegate
            {
                if (customer == null) LeftNav("overview");
                else { jobCustomerId = null; RefreshAll(); }
            }));
            if (customer != null)
            {
                projectActions.Controls.Add(ActionButton("Nová práce", "\uE821", delegate { EditJobLine(customer, null, false, null); }));
                projectActions.Controls.Add(ActionButton("Upravit kontakt", "\uE70F", delegate { EditJobCustomer(customer, null); }));
                projectActions.Controls.Add(ActionButton("Vydané faktury", "\uE8F4", delegate { OpenInvoices(customer, null); }));
            }
            header.Controls.Add(title);
            header.Controls.Add(projectActions);
            // Keeps the buttons flush right and lets the title use the width left of them less a
            // 12 pixel gap, at least 1 so a narrow header does not give a zero or negative width.
            Action fitTitle = delegate
            {
                projectActions.Left = Math.Max(0, header.ClientSize.Width - projectActions.Width);
                title.Width = Math.Max(1, projectActions.Left - title.Left - 12);
            };
            header.Resize += delegate { fitTitle(); };
            fitTitle();
            body.Controls.Add(header, 0, 0);
            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true };
            foreach (string unit in CurrencyUnits)
            {
                // On the overview each customer's balance is clamped at zero before summing, e.g.
                // +1000 and -300 CZK show 1000; a single customer shows its signed balance.
                long balance = customer == null
                    ? ActiveJobs.customers.Sum(c => Math.Max(0L, new JobTotals(c.lines.Where(l => l.currency == unit)).Balance))
                    : new JobTotals(customer.lines.Where(l => l.currency == unit)).Balance;
                actions.Controls.Add(new Label { Text = Logic.CashExact(unit, balance), AutoSize = true, Margin = new Padding(0, 8, 24, 8) });
            }
            actions.Layout += delegate
            {
                // Grows the balance row to fit wrapped labels: the lowest label bottom plus its
                // margin plus 8, never below 58.
                int height = Math.Max(58, actions.Controls.Cast<Control>().Select(button => button.Bottom + button.Margin.Bottom).DefaultIfEmpty().Max() + 8);
                if (body.RowStyles[1].Height != height) body.RowStyles[1].Height = height;
            };
            body.Controls.Add(actions, 0, 1);
            body.Controls.Add(customer == null ? PinnedJobCustomers(ActiveJobs.customers.Where(c => c.pinned).ToArray()) : JobLinesGrid(customer), 0, 2);
            JobWorkspace(body);
        }

        /// <summary>
        /// One button per pinned customer opens that customer; dragging a button onto another
        /// reorders the pinned list through MovePinnedCustomer.
        /// </summary>
        Control PinnedJobCustomers(JobCustomer[] pinned)
        {
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, AutoScroll = true };
            string dragFormat = "PinnedJobCustomer";
            // The drag payload is prefixed with the store root and project id, so a drop that came
            // from another store or project is not accepted.
            string dragScope = store.Root + "|" + P.id + "|";
            var tooltip = new ToolTip();
            // The ToolTip is not a child control, so it is disposed together with the panel here.
            panel.Disposed += delegate { tooltip.Dispose(); };
            foreach (JobCustomer customer in pinned)
            {
                var open = new PinnedButton { Text = customer.name, AllowDrop = true };
                tooltip.SetToolTip(open, customer.name);
                open.Click += delegate { Safe(delegate { OpenJobCustomer(customer); }); };
                open.StartDrag = button => button.DoDragDrop(new DataObject(dragFormat, dragScope + customer.id), DragDropEffects.Move);
                // Gives the dragged customer id only when the payload has this panel's scope, is
                // not the target itself and names one of the shown pinned customers; otherwise
                // null.
                Func<IDataObject, string> sourceId = data =>
                {
                    string value = data == null ? null : data.GetData(dragFormat) as string;
                    if (value == null || !value.StartsWith(dragScope, StringComparison.Ordinal)) return null;
                    string id = value.Substring(dragScope.Length);
                    return id != customer.id && pinned.Any(c => c.id == id) ? id : null;
                };
                DragEventHandler hover = delegate(object sender, DragEventArgs e)
                {
                    // Active highlights the target only while a valid drag is over it, and the
                    // effect tells the drag source whether a move is allowed.
                    open.Active = sourceId(e.Data) != null;
                    e.Effect = open.Active ? DragDropEffects.Move : DragDropEffects.None;
                    open.Invalidate();
                };
                open.DragEnter += hover;
                open.DragOver += hover;
                open.DragLeave += delegate
                {
                    open.Active = false;
                    open.Invalidate();
                };
                open.DragDrop += delegate(object sender, DragEventArgs e)
                {
                    open.Active = false;
                    open.Invalidate();
                    string id = sourceId(e.Data);
                    if (id == null) return;
                    // The save is posted with BeginInvoke so it runs after this drop handler has
                    // returned; the checks are repeated then because the jobs context, lock state
                    // or project may have changed.
                    BeginInvoke(new Action(delegate
                    {
                        Safe(delegate
                        {
                            if (!ProjectJobs || P.locked || store.Root + "|" + P.id + "|" != dragScope) return;
                            SaveJobs(current => current.MovePinnedCustomer(id, customer.id), null);
                        });
                    }));
                };
                panel.Controls.Add(open);
            }
            return panel;
        }

        /// <summary>
        /// Rows are tagged with their JobLine; the first column is a pick box used for exports and
        /// invoices, separate from the grid's row selection used by Upravit.
        /// </summary>
        Control JobLinesGrid(JobCustomer customer)
        {
            var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 8, 0, 0) };
            ThemedGrid grid = new ThemedGrid { Dock = DockStyle.Fill };
            grid.Columns.Add("check", ""); grid.Columns.Add("date", "Datum"); grid.Columns.Add("label", "Položka"); grid.Columns.Add("amount", "Částka"); grid.Columns.Add("invoice", "Faktura");
            foreach (JobLine line in customer.lines)
            {
                // The invoice column shows the number of the first invoice that contains this
                // line's id, or stays empty.
                JobInvoice invoice = customer.invoices.FirstOrDefault(inv => inv.lines.Any(item => item.id == line.id));
                int index = grid.Rows.Add(false, JobInvoice.ParseDate(line.date).ToString("d.M.yyyy", CultureInfo.InvariantCulture), line.description, Logic.CashExact(line.currency, line.price), invoice == null ? "" : invoice.number);
                grid.Rows[index].Tag = line;
            }
            // pickedCount mirrors how many pick boxes are set, and the header drawing and button
            // states read it instead of scanning the rows.
            int pickedCount = 0;
            int? pressedRow = null;
            // Collects the lines whose pick cell holds true, in grid order.
            Func<List<JobLine>> selectedLines = delegate { return grid.Rows.Cast<DataGridViewRow>().Where(row => true.Equals(row.Cells[0].Value)).Select(row => (JobLine)row.Tag).ToList(); };
            // Upravit edits the highlighted row, not the picked ones.
            NiceButton edit = ActionButton("Upravit", "\uE70F", delegate { if (grid.SelectedRows.Count > 0) EditJobLine(customer, (JobLine)grid.SelectedRows[0].Tag, false, null); });
            NiceButton export = ActionButton("Výpis z výběru", "\uE8EF", delegate
            {
                List<JobLine> lines = selectedLines();
                PreviewPickedJobs(customer, lines, "Vybrané položky · " + lines.Count);
            });
            NiceButton invoiceButton = ActionButton("Vystavit fakturu z práce", "\uE82D", delegate { CreateInvoice(customer, selectedLines(), false); });
            export.Enabled = invoiceButton.Enabled = false;
            // Picking only works for project jobs. A row index of -1 means the header: if every
            // row is picked it clears all, otherwise it picks all. A row index flips that one box
            // and adjusts the count by one.
            Action<int> toggle = delegate(int rowIndex)
            {
                if (!ProjectJobs) return;
                if (rowIndex < 0)
                {
                    bool value = pickedCount != grid.RowCount;
                    foreach (DataGridViewRow item in grid.Rows) item.Cells[0].Value = value;
                    pickedCount = value ? grid.RowCount : 0;
                }
                else { var cell = grid.Rows[rowIndex].Cells[0]; bool value = !true.Equals(cell.Value); cell.Value = value; pickedCount += value ? 1 : -1; }
                // The export caption shows the count, both pick actions need at least one picked
                // line, and the header cell is repainted to match.
                export.Text = "Výpis z výběru (" + pickedCount + ")"; export.Enabled = pickedCount > 0; invoiceButton.Enabled = pickedCount > 0; export.Invalidate(); grid.InvalidateCell(0, -1);
            };
            // Draws the pick header as a 14 pixel box: empty when nothing is picked, filled with a
            // dash for some, filled with a tick when all rows are picked, followed by the word
            // Výběr.
            grid.CellPainting += delegate(object sender, DataGridViewCellPaintingEventArgs e)
            {
                if (e.RowIndex != -1 || e.ColumnIndex != 0) return;
                e.PaintBackground(e.ClipBounds, false);
                Rectangle box = new Rectangle(e.CellBounds.Left + 9, e.CellBounds.Top + (e.CellBounds.Height - 14) / 2, 14, 14);
                using (var border = new Pen(pickedCount == 0 ? Theme.Muted : Theme.Link)) e.Graphics.DrawRectangle(border, box);
                if (pickedCount > 0)
                {
                    using (var fill = new SolidBrush(Theme.Link)) e.Graphics.FillRectangle(fill, Rectangle.Inflate(box, -1, -1));
                    using (var mark = new Pen(Theme.Canvas, 2)) if (pickedCount == grid.RowCount) e.Graphics.DrawLines(mark, new[] { new Point(box.X + 3, box.Y + 7), new Point(box.X + 6, box.Y + 10), new Point(box.X + 11, box.Y + 4) }); else e.Graphics.DrawLine(mark, box.X + 3, box.Y + 7, box.X + 11, box.Y + 7);
                }
                TextRenderer.DrawText(e.Graphics, "Výběr", e.CellStyle.Font, new Rectangle(box.Right + 6, e.CellBounds.Top, 55, e.CellBounds.Height), Theme.Muted, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                e.Handled = true;
            };
            // The row where the left button went down in the pick column is remembered so a toggle
            // happens only when press and release land on the same row.
            grid.MouseDown += delegate(object sender, MouseEventArgs eventArgs)
            {
                var position = grid.HitTest(eventArgs.X, eventArgs.Y);
                pressedRow = (eventArgs.Button == MouseButtons.Left && position.ColumnIndex == 0) ? (int?)position.RowIndex : null;
            };
            grid.MouseUp += delegate(object sender, MouseEventArgs eventArgs)
            {
                var position = grid.HitTest(eventArgs.X, eventArgs.Y);
                // A header click gives row -1, which toggle treats as pick-all.
                if (eventArgs.Button == MouseButtons.Left && position.ColumnIndex == 0 && pressedRow == position.RowIndex) toggle(position.RowIndex);
                pressedRow = null;
            };
            grid.KeyDown += delegate(object sender, KeyEventArgs keyEvent)
            {
                // Space toggles the current row's box when the pick column has focus; the key
                // press is suppressed so the grid does not handle it too.
                if (keyEvent.KeyCode == Keys.Space && grid.CurrentCell != null && grid.CurrentCell.ColumnIndex == 0) { keyEvent.SuppressKeyPress = true; toggle(grid.CurrentCell.RowIndex); }
            };
            grid.SelectionChanged += delegate { edit.Enabled = grid.SelectedRows.Count > 0; };
            // Enter runs Upravit for the highlighted row when editing is enabled.
            grid.KeyDown += delegate(object sender, KeyEventArgs eventArgs) { if (eventArgs.KeyCode == Keys.Return && edit.Enabled) { eventArgs.SuppressKeyPress = true; edit.PerformClick(); } };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false };
            buttons.Controls.AddRange(new Control[] { edit, export, invoiceButton });
            panel.Controls.Add(grid);
            // Added after the filled grid, the top-docked button bar is laid out first and the
            // grid fills what remains below it.
            panel.Controls.Add(buttons);
            return panel;
        }

        void ManageJobPresets()
        {
            // Works on a snapshot of the presets, so picker indices match this array for the whole
            // dialog.
            JobPreset[] presets = ActiveJobs.presets.ToArray();
            JobPreset selected = null;
            bool create = false;
            var dialog = new EditDialog("Předvolby prací") { Width = 440, Height = 200, AcceptText = "Upravit" };
            ComboBox picker = Choice(presets.Select(p => p.name).ToArray(), 0);
            var info = new Label { AutoSize = true };
            Action update = delegate
            {
                JobPreset preset = presets[picker.SelectedIndex];
                // Shows the kind name, the price in the preset currency, and "/h" for hourly
                // presets.
                info.Text = JobKindNames[Array.IndexOf(JobKinds, preset.kind)] + " · " + Logic.CashExact(preset.currency, preset.price) + (preset.kind == "hourly" ? "/h" : "");
            };
            picker.SelectedIndexChanged += delegate { update(); };
            dialog.Fields.Controls.Add(picker);
            dialog.Fields.Controls.Add(info);
            // This button closes with OK and sets create, so the edit dialog opens empty for a new
            // preset.
            dialog.AddLeftFooter(ActionButton("Nová předvolba", "\uE710", delegate
            {
                create = true;
                dialog.DialogResult = DialogResult.OK;
                dialog.Close();
            }));
            dialog.RegisterStep(delegate
            {
                selected = presets[picker.SelectedIndex];
                return true;
            });
            // With no presets the picker has no selection, so the info line is not filled.
            if (presets.Length > 0) update();
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            EditJobPreset(create ? null : selected);
        }

        void EditJobPresetLegacy(JobPreset preset)
        {
            bool create = preset == null;
            var dialog = new EditDialog(create ? "Nová předvolba" : "Upravit předvolbu") { Width = 470, Height = 256, AcceptText = "Uložit" };
            // A new preset starts with VAT 21; an existing one shows its stored vat formatted with
            // up to two decimals.
            TextBox name = Field("Název předvolby", 0, create ? "" : preset.name), price = Field("", 0, create ? "" : Logic.DecimalText(preset.price)), vat = Field("DPH (%)", 0, create ? "21" : preset.vat.ToString("0.##", CultureInfo.InvariantCulture));
            ComboBox kind = Choice(JobKindNames, create ? 0 : Array.IndexOf(JobKinds, preset.kind));
            var currency = Choice(CurrencyUnits, create ? 0 : Array.IndexOf(CurrencyUnits, preset.currency));
            CheckBox rounding = Check("Zaokrouhlit celou fakturu");
            rounding.Checked = !create && preset.roundToCrown;
            // Labels follow the kind picker by index, and the currency in brackets is added once a
            // currency is chosen.
            var priceLabels = new[] { "Hodinová sazba bez DPH", "Celková cena bez DPH", "Celková cena bez DPH za rok", "Měsíční cena bez DPH" };
            Action update = delegate
            {
                dialog.SetFieldLabel(price, priceLabels[kind.SelectedIndex] + (currency.SelectedIndex < 0 ? "" : " (" + (string)currency.SelectedItem + ")"));
            };
            kind.SelectedIndexChanged += delegate { update(); };
            currency.SelectedIndexChanged += delegate { update(); };
            dialog.Fields.AddRow(name, kind);
            dialog.Fields.Controls.AddRange(new Control[] { vat, price, currency, rounding });
            update();
            JobPreset updated = null;
            dialog.RegisterStep(delegate
            {
                var title = name.Text.Trim();
                if (title == "") throw new Exception("Zadej název předvolby.");
                // Names must be unique ignoring case; the preset being edited is skipped so
                // keeping its own name passes.
                if (ActiveJobs.presets.Any(p => p != preset && string.Equals(p.name, title, StringComparison.OrdinalIgnoreCase))) throw new Exception("Předvolba s tímto názvem už existuje.");
                // Only new presets count against the limit of 500, so edits still work when it is
                // reached.
                if (create && ActiveJobs.presets.Count >= 500) throw new Exception("Můžeš uložit nejvýše 500 předvoleb.");
                long value = Logic.Money(price.Text);
                // An empty VAT field means 0; otherwise the text goes through the money parser and
                // is divided by 100 before the range check.
                decimal tax = string.IsNullOrWhiteSpace(vat.Text) ? 0 : (decimal)Logic.Money(vat.Text) / 100m;
                if (value <= 0 || tax > 100) throw new Exception("Zadej kladnou cenu a DPH od 0 do 100 %.");
                if (currency.SelectedIndex < 0) throw new Exception("Vyber měnu předvolby.");
                // A new object replaces the edited one, so nothing changes if the dialog is
                // cancelled.
                updated = new JobPreset { currency = (string)currency.SelectedItem, name = title, kind = JobKinds[kind.SelectedIndex], price = value, vat = tax, roundToCrown = rounding.Checked };
                return true;
            });
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            SaveJobs(jobs =>
            {
                if (create) jobs.presets.Add(updated);
                else jobs.presets[jobs.presets.FindIndex(p => p.name == preset.name)] = updated;
            }, null);
        }

        /// <summary>
        /// Lists job customers and directory contacts in one grid; accepting opens the customer or
        /// adds a job line, a chosen contact first becomes a saved customer, and accepting with
        /// nothing chosen opens AddCustomer.
        /// </summary>
        void PickJobCustomer(string title, string intro, bool addItem)
        {
            JobCustomer selected = null;
            BillingContact selectedContact = null;
            var dialog = new EditDialog(title) { AcceptText = addItem ? "Přidat položku" : "Otevřít zákazníka", Width = 620, Height = 446 };
            TextBox search = Field("Hledat", 0);
            ThemedGrid grid = new ThemedGrid { Dock = DockStyle.Fill };
            grid.Columns.Add("name", "Zákazník"); grid.Columns.Add("state", "Stav");
            Control accept = (Control)dialog.AcceptButton;
            // Each row Tag holds either a JobCustomer or a BillingContact, which sets the captions
            // and what the buttons do.
            Func<object> current = delegate { return grid.CurrentRow == null ? null : grid.CurrentRow.Tag; };
            NiceButton secondary = null;
            // Uses secondary, so it must not run before secondary is assigned below; populate,
            // which calls it, is first called only after that.
            Action updateActions = delegate
            {
                JobCustomer item = current() as JobCustomer;
                bool contact = current() is BillingContact;
                accept.Enabled = secondary.Enabled = item != null || contact;
                accept.Text = contact ? "Použít kontakt" : addItem ? "Přidat položku" : "Otevřít zákazníka";
                // The secondary button toggles pinning for a customer and edits a contact.
                secondary.Text = contact ? "Upravit kontakt" : item != null && item.pinned ? "Odepnout" : "Připnout";
                secondary.IconGlyph = contact ? "\uE70F" : "\uE718";
                secondary.Invalidate();
            };
            Action<string> populate = delegate(string selectedId)
            {
                // Invoice-only customers are left out, and the rest are sorted by name with the
                // current culture, ignoring case.
                JobCustomer[] customers = ActiveJobs.customers.Where(c => !c.invoiceOnly).OrderBy(c => c.name, StringComparer.CurrentCultureIgnoreCase).ToArray();
                var customerIds = new HashSet<string>(customers.Select(c => c.id));
                // Billing parties of customers with an address or ICO, encoded for comparison, so
                // a contact with the same party is not listed twice.
                var customerParties = new HashSet<string>(customers.Where(c => c.billing.address != "" || c.billing.ico != "").Select(c => Logic.Encode(c.billing)));
                string query = search.Text.Trim();
                // Search ignores case and diacritics, so "novak" finds "Novák"; an empty query
                // matches every name.
                Func<string, bool> matches = name => CultureInfo.CurrentCulture.CompareInfo.IndexOf(name, query, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0;
                grid.Rows.Clear();
                foreach (JobCustomer customer in customers.Where(c => matches(c.name) || matches(c.billing.name)))
                {
                    // Pinned customers get a star prefix; the row with selectedId becomes current
                    // again after a rebuild.
                    int index = grid.Rows.Add((customer.pinned ? "★  " : "") + customer.name, JobBalanceLabel(customer)); grid.Rows[index].Tag = customer; if (customer.id == selectedId) grid.CurrentCell = grid.Rows[index].Cells[0];
                }
                // Contacts are listed only if they are not already a customer by id or by party
                // and their name matches.
                foreach (BillingContact contact in store.Db.billing.contacts.Where(c => !customerIds.Contains(c.id) && matches(c.party.name) && !customerParties.Contains(Logic.Encode(c.party))).OrderBy(c => c.party.name, StringComparer.CurrentCultureIgnoreCase))
                {
                    int index = grid.Rows.Add(contact.party.name, contact.party.ico == "" ? "Kontakt z adresáře" : "Kontakt · IČO " + contact.party.ico); grid.Rows[index].Tag = contact; if (contact.id == selectedId) grid.CurrentCell = grid.Rows[index].Cells[0];
                }
                // Without a kept selection the first row becomes current.
                if (grid.CurrentRow == null && grid.Rows.Count > 0) grid.CurrentCell = grid.Rows[0].Cells[0];
                updateActions();
            };
            secondary = ActionButton("Připnout", "\uE718", delegate
            {
                JobCustomer customer = current() as JobCustomer;
                // Flips the pin on the customer in the jobs data and rebuilds the list keeping
                // that customer selected.
                if (customer != null) { SaveJobs(jobs => jobs.customers.Single(c => c.id == customer.id).pinned = !customer.pinned, null); populate(customer.id); return; }
                BillingContact contact = current() as BillingContact; if (contact == null) return;
                EditBillingContact(contact, dialog);
                populate(contact.id);
            });
            search.TextChanged += delegate { populate(null); };
            grid.SelectionChanged += delegate { updateActions(); };
            // A double click on a data row acts like the accept button.
            grid.CellDoubleClick += delegate(object sender, DataGridViewCellEventArgs e) { if (e.RowIndex >= 0) dialog.AcceptButton.PerformClick(); };
            if (!string.IsNullOrEmpty(intro)) dialog.Fields.Controls.Add(new Label { Text = intro, AutoSize = true });
            dialog.Fields.Controls.AddRange(new Control[] { search, grid });
            dialog.AddLeftFooter(secondary);
            dialog.AddLeftFooter(ActionButton("Nový zákazník", "\uE710", delegate
            {
                dialog.DialogResult = DialogResult.OK;
                dialog.Close();
            }));
            dialog.RegisterStep(delegate
            {
                // The step fails when nothing is current or the current row has neither kind of
                // tag.
                if (grid.CurrentRow == null) return false;
                selected = current() as JobCustomer;
                selectedContact = current() as BillingContact;
                return selected != null || selectedContact != null;
            });
            populate(null);
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // A chosen contact becomes a customer with its party and due days and is saved at
            // once.
            if (selected == null && selectedContact != null) selected = CreateJobCustomer(selectedContact.party.name, selectedContact.party, selectedContact.dueDays, true);
            // No selection after OK leads to the new-customer dialog instead.
            if (selected == null) { AddCustomer(); return; }
            if (addItem) EditJobLine(selected, null, false, null);
            else OpenJobCustomer(selected);
        }
    }
}
