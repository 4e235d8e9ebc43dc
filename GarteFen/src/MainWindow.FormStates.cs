/*
 * Nested helper classes of the main window hold per-dialog state and event handlers for several
 * forms: the job-line editor, PIN entry and creation, profile editing, pinned-project reordering,
 * the project type and feature wizard, and centred card layout. Most handlers talk back to the
 * dialog through an EditDialog-like host, using SetFieldVisible, SetFieldLabel and
 * FitContentToScreen. Validation methods signal bad input by throwing Exception with a user-facing
 * message, and return true otherwise. AccountAsync handles sync sign-in and registration. It
 * derives a PBKDF2 key from the password and the normalized address, posts it as JSON, and maps
 * HTTP status codes to messages.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GarteFen {
	public partial class MainWindow : Form {
		/// <summary>
		/// The handlers call through the delegate fields (read, updatePreview, showFields,
		/// canSavePreset, updateSaveLabel, hourlyRate) rather than the methods directly. Those
		/// fields must be assigned before any handler fires, or a NullReferenceException follows.
		/// </summary>
		sealed class JobLineForm {
			public JobDialogHost host;
			public JobDialogState state;
			public JobPreset[] presets;
			public ComboBox presetPicker;
			public ComboBox currency;
			public EditableDate date;
			public ComboBox kind;
			public TextBox description;
			public ComboBox timeMode;
			public TextBox duration, from, to, quantity;
			public Func<long> hourlyRate;
			public TextBox price, vat;
			public CheckBox rounding, savePreset;
			public Func<bool> canSavePreset;
			public CheckBox invoiceAfterSave;
			public Action updateSaveLabel;
			public Label preview;
			public JobLine line;
			public Func<bool, JobLine> read;
			public Action updatePreview;
			public Action showFields;

			public long HourlyRate() {
				// Index 0 asks the owner for the customer's rate. Index 1 uses the customer's EUR
				// rate when it is positive, or when ProjectJobs is false (even if that rate is
				// zero). Otherwise it falls back to the database's default EUR rate. Any other
				// index gives 0, which callers treat as no rate to prefill.
				if (currency.SelectedIndex == 0) return state.owner.JobHourlyRate(state.customer);
				if (currency.SelectedIndex == 1) return state.customer.rateEur > 0 || !state.owner.ProjectJobs ? state.customer.rateEur : state.owner.store.Db.billing.defaultHourlyRateEur;
				return 0;
			}

			public bool CanSavePreset() {
				// A preset can be saved only for a non-payment line with no preset chosen, meaning
				// the picker is absent or at index 0 or -1.
				return savePreset != null && !state.payment && (presetPicker == null || presetPicker.SelectedIndex <= 0);
			}

			public void UpdateSaveLabel() {
				bool invoice = !state.payment && invoiceAfterSave != null && invoiceAfterSave.Checked;
				// The accept button is widened to 208 pixels so the longer label fits.
				Control save = (Control)host.dialog.AcceptButton;
				save.Text = invoice ? "Uložit a připravit fakturu" : "Uložit";
				save.Width = invoice ? 208 : 110;
			}

			public void InvoiceAfterSaveChanged(object s, EventArgs e) { updateSaveLabel(); }

			/// <summary>
			/// Builds and validates a JobLine from the controls and throws on invalid input. With
			/// forPreview set, the description is replaced by a fixed word, so the preview does not
			/// depend on what was typed there.
			/// </summary>
			public JobLine Read(bool forPreview) {
				if (currency.SelectedIndex < 0) throw new Exception("Vyber měnu položky.");
				string text = description.Text.Trim();
				if (state.payment && text == "") text = "Úhrada";
				var result = new JobLine {
					currency = (string)currency.SelectedItem,
					date = date.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
					kind = state.payment ? "payment" : JobKinds[kind.SelectedIndex],
					description = forPreview ? "Náhled" : text,
					price = Logic.Money(price.Text),
					roundToCrown = !state.payment && rounding.Checked,
					invoiceNumber = state.invoice == null ? "" : state.invoice.number
				};
				// Hourly lines in time mode 1 take their minutes from the from–to range. Hourly or
				// fixed lines otherwise take a non-blank duration. A fixed line with a blank
				// duration leaves minutes at its default.
				if (result.kind == "hourly" && timeMode.SelectedIndex == 1) {
					result.from = from.Text.Trim();
					result.to = to.Text.Trim();
					result.minutes = JobClock.Range(result.from, result.to);
				} else if ((result.kind == "hourly" || result.kind == "fixed") && !string.IsNullOrWhiteSpace(duration.Text)) result.minutes = JobClock.Duration(duration.Text);
				if (result.kind == "material") {
					decimal amount;
					// Comma or dot works as the decimal separator, but signs and thousands
					// separators are rejected. The rounding check allows at most three decimals,
					// so 1,234 passes and 1,2345 fails.
					if (!decimal.TryParse(quantity.Text.Trim().Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out amount) || decimal.Round(amount, 3) != amount) throw new Exception("Zadej množství nejvýše na tři desetinná místa.");
					result.quantity = amount;
				}
				// VAT is entered as a percentage and parsed as money (hundredths), then divided by
				// 100. For example, 21 is stored as 21.
				if (!state.payment && !string.IsNullOrWhiteSpace(vat.Text)) result.vat = Logic.Money(vat.Text) / 100m;
				// Keeping the original id lets Store and IsLine find the edited line.
				if (state.original != null) result.id = state.original.id;
				result.Validate();
				// For an invoice payment, the price is capped at the invoice's remaining amount,
				// plus the edited line's old price. Example: total 1000 and InvoicePaid 600 give a
				// limit of 400 for a new line, or 600 when editing a 200 payment.
				if (state.invoice != null && result.price > state.invoice.Total() - InvoicePaid(state.customer, state.invoice) + (state.original == null ? 0 : state.original.price)) throw new Exception("Úhrada přesahuje zbývající částku faktury.");
				return result;
			}

			/// <summary>
			/// read(true) runs on every change. Any exception from incomplete input is swallowed
			/// and a hint is shown instead, so typing never raises an error.
			/// </summary>
			public void UpdatePreview() {
				try {
					JobLine item = read(true);
					// The net amount is appended only when VAT is positive. The rounding line
					// appears only when rounding is non-zero, with an explicit plus sign when
					// positive.
					preview.Text = (state.payment ? "Započte se úhrada " : "Celkem ") + Logic.CashExact(item.currency, item.Gross())
						+ (item.vat > 0 ? " s DPH · " + Logic.CashExact(item.currency, item.Net()) + " bez DPH" : "")
						+ (item.Rounding() != 0 ? "\r\nZaokrouhlení " + (item.Rounding() > 0 ? "+" : "") + Logic.CashExact(item.currency, item.Rounding()) : "");
				} catch {
					preview.Text = state.payment ? "Částka se odečte od zůstatku zákazníka." : "Výsledná cena se zobrazí po doplnění údajů.";
				}
			}

			/// <summary>
			/// Recomputes field visibility and labels from the payment flag, kind and time mode. It
			/// then refreshes the save label and the preview, and finally refits the dialog to the
			/// screen.
			/// </summary>
			public void ShowFields() {
				bool hourly = !state.payment && kind.SelectedIndex == 0;
				bool fixedPrice = !state.payment && kind.SelectedIndex == 1;
				bool material = !state.payment && kind.SelectedIndex == 2;
				// The kind picker is shown when the dialog may switch into payment mode or the
				// line is not a payment.
				host.dialog.SetFieldVisible(kind, state.choosePayment || !state.payment);
				if (presetPicker != null) host.dialog.SetFieldVisible(presetPicker, !state.payment);
				if (savePreset != null) {
					bool canSave = canSavePreset();
					// A hidden checkbox is also unchecked, so Check and Store never act on a stale
					// tick.
					if (!canSave) savePreset.Checked = false;
					host.dialog.SetFieldVisible(savePreset, canSave);
				}
				if (invoiceAfterSave != null) host.dialog.SetFieldVisible(invoiceAfterSave, !state.payment);
				updateSaveLabel();
				host.dialog.SetFieldVisible(timeMode, hourly);
				// Duration shows for fixed lines and for hourly lines in mode 0. From and to show
				// only for hourly lines in mode 1.
				host.dialog.SetFieldVisible(duration, fixedPrice || hourly && timeMode.SelectedIndex == 0);
				host.dialog.SetFieldLabel(duration, fixedPrice ? "Délka práce (h:mm, volitelné)" : "Délka práce (h:mm)");
				host.dialog.SetFieldVisible(from, hourly && timeMode.SelectedIndex == 1);
				host.dialog.SetFieldVisible(to, hourly && timeMode.SelectedIndex == 1);
				host.dialog.SetFieldVisible(quantity, material);
				host.dialog.SetFieldVisible(vat, !state.payment);
				host.dialog.SetFieldVisible(rounding, !state.payment);
				string unit = currency.SelectedIndex < 0 ? "" : " (" + Logic.CurrencyUnit((string)currency.SelectedItem) + ")";
				host.dialog.SetFieldLabel(price, (hourly ? "Hodinová sazba bez DPH" : material ? "Cena za jednotku" : "Částka") + unit);
				updatePreview();
				host.dialog.FitContentToScreen();
			}

			/// <summary>
			/// For new lines only, the preset picker resets to none and the price is prefilled with
			/// the hourly rate in the new currency. When editing, the price is left alone.
			/// </summary>
			public void CurrencyChanged(object s, EventArgs e) {
				if (state.original == null) {
					if (presetPicker != null) presetPicker.SelectedIndex = 0;
					price.Text = !state.payment && kind.SelectedIndex == 0 && hourlyRate() > 0 ? Logic.DecimalText(hourlyRate()) : "";
				}
				showFields();
			}

			public void KindChanged(object s, EventArgs e) {
				// When the dialog may switch into payment mode, payment mode follows whether the
				// chosen kind is "payment".
				if (state.choosePayment) state.payment = JobKinds[kind.SelectedIndex] == "payment";
				// Changing the kind always overwrites the price, even when editing. An hourly line
				// with a positive rate gets that rate, and any other case gets an empty field.
				price.Text = !state.payment && kind.SelectedIndex == 0 && hourlyRate() > 0 ? Logic.DecimalText(hourlyRate()) : "";
				showFields();
			}

			public void PresetChanged(object s, EventArgs e) {
				// Index 0 is the "no preset" entry, so preset i sits at picker index i+1.
				if (presetPicker.SelectedIndex <= 0) {
					showFields();
					return;
				}
				JobPreset preset = presets[presetPicker.SelectedIndex - 1];
				// Any currency other than EUR maps to index 0.
				currency.SelectedIndex = preset.currency == "EUR" ? 1 : 0;
				if (state.choosePayment) state.payment = false;
				// Array.IndexOf returns -1 when the preset's kind is not in JobKinds.
				kind.SelectedIndex = Array.IndexOf(JobKinds, preset.kind);
				description.Text = preset.name;
				price.Text = Logic.DecimalText(preset.price);
				// A zero VAT shows as an empty field. Other values print with at most two
				// decimals, so 21 gives "21".
				vat.Text = preset.vat == 0 ? "" : preset.vat.ToString("0.##");
				rounding.Checked = preset.roundToCrown;
				showFields();
			}

			public void DetailsChanged(object s, EventArgs e) { updatePreview(); }

			public void TimeModeChanged(object s, EventArgs e) { showFields(); }

			public void AmountChanged(object s, EventArgs e) { updatePreview(); }

			/// <summary>
			/// Stores the read line in `line` for Store, so Check must run first. When saving a
			/// preset, a new name is refused once 500 presets exist. An existing name (matched
			/// case-insensitively) needs confirmation, and "No", the default button, returns false.
			/// </summary>
			public bool Check() {
				line = read(false);
				if (canSavePreset() && savePreset.Checked) {
					JobPreset existing = presets.FirstOrDefault(p => string.Equals(p.name, line.description, StringComparison.OrdinalIgnoreCase));
					if (existing == null && presets.Length >= 500) throw new Exception("Můžeš uložit nejvýše 500 předvoleb.");
					if (existing != null && MessageBox.Show(host.dialog, "Aktualizovat předvolbu „" + existing.name + "“?", "Uložit předvolbu", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return false;
				}
				return true;
			}

			/// <summary>
			/// Single throws unless the customer id occurs exactly once. Delete removes by the
			/// original id, a new line is appended, and an edit replaces the line at the original's
			/// index.
			/// </summary>
			public void Store(JobsWorkspace jobs) {
				JobCustomer customer = jobs.customers.Single(c => c.id == state.customer.id);
				if (host.dialog.Action == "delete") customer.lines.RemoveAll(x => x.id == state.original.id);
				else if (state.original == null) {
					customer.lines.Add(line);
					if (canSavePreset() && savePreset.Checked) {
						// Removing same-name presets before adding keeps at most one preset per
						// name, case-insensitively, matching the check in Check.
						jobs.presets.RemoveAll(p => string.Equals(p.name, line.description, StringComparison.OrdinalIgnoreCase));
						jobs.presets.Add(new JobPreset { currency = line.currency, name = line.description, kind = line.kind, price = line.price, vat = line.vat, roundToCrown = line.roundToCrown });
					}
				} else customer.lines[customer.lines.FindIndex(x => x.id == state.original.id)] = line;
			}

			public bool IsLine(JobLine l) { return l.id == line.id; }
		}

		sealed class LocalPinSession {
			public LocalProfile profile;
		}

		sealed class PinCheckState {
			public LocalPinSession session;
			public TextBox pin;

			public bool Verify() {
				// A wrong PIN throws, so callers treat the exception as the failure and true as
				// success.
				if (!LocalAccounts.Verify(session.profile, pin.Text)) throw new Exception("Nesprávný PIN.");
				return true;
			}
		}

		sealed class RowsState {
			public TableLayoutPanel rows;
			public MainWindow owner;

			public void AddRow(Control control) {
				// RowCount++ returns the old count, which becomes the new row's index. Each added
				// row is a fixed 90 pixels high.
				int row = rows.RowCount++;
				rows.RowStyles.Add(new RowStyle(SizeType.Absolute, 90));
				control.Dock = DockStyle.Fill;
				rows.Controls.Add(control, 0, row);
			}
		}

		sealed class CreatePinSession {
			public LocalProfile profile;
		}

		sealed class CreatePinState {
			public CreatePinSession session;
			public CheckBox use;
			public TextBox pin, again;

			public void Use(object s, EventArgs e) {
				pin.Enabled = again.Enabled = use.Checked;
			}

			public bool Validate() {
				// Name, email, PIN and the use flag go to LocalAccounts.Validate. The match with
				// the repeated PIN is checked only when a PIN is in use.
				LocalAccounts.Validate(session.profile.name, session.profile.email, pin.Text, use.Checked);
				if (use.Checked && pin.Text != again.Text) throw new Exception("PINy se neshodují.");
				return true;
			}
		}

		sealed class EditFormState {
			public TextBox name, email;

			public bool FirstProfile() {
				// Validates only the name and email, passing an empty PIN with the PIN disabled.
				LocalAccounts.Validate(name.Text, email.Text, "", false);
				return true;
			}
		}

		sealed class PinnedProjectMatch {
			public string id;

			public bool Matches(Project p) { return p.pinned && p.id == id; }
		}

		sealed class PinnedDropTarget {
			public Point point;

			/// <summary>
			/// The drop point counts as above a button when it lies higher than the button's
			/// vertical midpoint.
			/// </summary>
			public bool IsAbove(PinnedButton b) { return point.Y < b.Top + b.Height / 2; }
		}

		sealed class PinnedMoveState {
			public string id;
			public int index;
			public MainWindow owner;

			public void Move() {
				// Works on a cloned database and saves only when MovePinned reports a change. The
				// refresh is queued with BeginInvoke, so it runs after the current event handler
				// returns.
				Database copy = Logic.Clone(owner.store.Db);
				if (!Logic.MovePinned(copy, id, index)) return;
				owner.store.Save(copy);
				owner.BeginInvoke(new Action(Refresh));
			}

			void Refresh() {
				owner.RefreshPinned();
				Theme.Apply(owner);
			}
		}

		sealed class IconPaintState {
			public Label icon;
			public string glyph;
			public Color color;

			public void Paint(object s, PaintEventArgs e) { TextRenderer.DrawText(e.Graphics, glyph, icon.Font, icon.ClientRectangle, color, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter); }
		}

		sealed class ProjectIdMatch {
			public string id;

			public bool Matches(Project x) { return x.id == id; }
		}

		sealed class OtherProjectMatch {
			public Database d;

			public bool Matches(Project x) { return x.id != d.selected; }
		}

		sealed class ProjectSwitchState {
			public string id;
			public MainWindow owner;

			public void Click(object s, EventArgs e) { owner.Safe(new Action(Switch)); }

			public void Switch() { owner.SwitchProject(id); }
		}

		sealed class ButtonStackState {
			public int spacing;
			public MainWindow owner;

			/// <summary>
			/// Each stacked button contributes its height plus the spacing.
			/// </summary>
			public int Height(KeyValuePair<string, NiceButton> item) { return item.Value.Height + spacing; }
		}

		sealed class SelectedProjectMatch {
			public Database d;

			public bool Matches(Project project) { return project.id == d.selected; }
		}

		sealed class CreateProjectState {
			public TextBox name, date, title, income, expenses;
			public MainWindow owner;

			/// <summary>
			/// The date and both amounts are parsed only to surface errors early. The results are
			/// discarded, and Store parses them again.
			/// </summary>
			public bool Check() {
				if (string.IsNullOrWhiteSpace(name.Text)) throw new Exception("Vyplň název projektu.");
				ReadProjectDate(date);
				Logic.Money(income.Text);
				Logic.Money(expenses.Text);
				return true;
			}

			/// <summary>
			/// Writes into the selected project of the given database, with income going to
			/// open.loan and expenses to open.a. The project is then marked configured.
			/// </summary>
			public void Store(Database d) {
				Project project = owner.Selected(d);
				project.name = name.Text.Trim();
				project.startDate = ReadProjectDate(date);
				project.title = title.Text.Trim();
				project.open.loan = Logic.Money(income.Text);
				project.open.a = Logic.Money(expenses.Text);
				project.configured = true;
			}
		}

		sealed class CardCenterState {
			public Panel host;
			public RoundPanel card;
			public Action arrange;

			public void Arrange() {
				// The card width is capped at 740 and kept at least 1. The card is centred
				// horizontally and placed one third of the way down the free height. Example: a
				// 1000×600 host with a 300-high card gives width 740, x 130 and y 100.
				card.Width = Math.Max(1, Math.Min(740, host.ClientSize.Width));
				card.Location = new Point(Math.Max(0, (host.ClientSize.Width - card.Width) / 2), Math.Max(0, (host.ClientSize.Height - card.Height) / 3));
			}

			public void Resize(object s, EventArgs e) { arrange(); }
		}

		sealed class PresetTileState {
			public int preset;
			public int active;
			public bool separate;
			public bool hasPayments;
			public MainWindow owner;
		}

		sealed class ProjectTypePickerState {
			public EditDialog picker;
		}

		sealed class ProjectTypeChoiceState {
			public ProjectTypePickerState dialogState;
			public PresetTileState state;
			public ComboBox type;
			public TableLayoutPanel options;
			public ProjectPresetTile[] tiles;
			public Action arrange;

			public void Sync(object s, EventArgs e) {
				// Only the tile whose index equals the combo's selection is marked selected, and
				// each tile is repainted.
				for(int i = 0; i < tiles.Length; i++) { tiles[i].Selected = type.SelectedIndex==i; tiles[i].Invalidate(); }
			}

			public void Layout() {
				// One column per 169 pixels, clamped to 1–5. Example: width 700 gives 4 columns,
				// and 12 tiles then need 3 rows. The rebuild is skipped when the column count is
				// unchanged and every tile is already placed.
				int columns = Math.Max(1, Math.Min(5, options.ClientSize.Width / 169));
				if(options.ColumnCount == columns && options.Controls.Count == tiles.Length) return;
				int rows = (tiles.Length + columns - 1) / columns;
				options.SuspendLayout();
				options.Controls.Clear(); options.ColumnStyles.Clear(); options.RowStyles.Clear();
				options.ColumnCount = columns; options.RowCount = rows;
				for(int i = 0; i < columns; i++) options.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F/columns));
				for(int i = 0; i < rows; i++) options.RowStyles.Add(new RowStyle(SizeType.Absolute, 164));
				for(int i = 0; i < tiles.Length; i++) options.Controls.Add(tiles[i], i % columns, i / columns);
				// The dialog is told the options need rows×164 extra pixels, matching the fixed
				// row heights.
				dialogState.picker.SetExtraHeight(options, rows*164);
				options.ResumeLayout(true);
			}

			public void Resize(object s, EventArgs e) { arrange(); }

			public void TwoColumns(object s, EventArgs e) {
				arrange();
				dialogState.picker.FitContentToScreen();
			}
		}

		sealed class ProjectTypeTileSelection {
			public ProjectTypeChoiceState state;
			public ProjectTypePickerState dialogState;
			public PresetTileState presetState;
			public int choice;

			public void Select(object s, EventArgs e) { state.type.SelectedIndex = choice; }
		}

		sealed class ProjectWizardState {
			public EditDialog wizard;
		}

		sealed class ProjectMechanismsState {
			public ProjectWizardState wizardState;
			public PresetTileState state;
			public int selected;
			public ComboBox link;

			public bool Check() {
				// Copies the feature bits and the link choice (index 0 means separate) into the
				// shared PresetTileState. It returns false when no feature is selected.
				state.active = selected;
				state.separate = link.SelectedIndex == 0;
				return state.active != 0;
			}
		}

		sealed class ProjectFeatureState {
			public Tuple<int, string, string> feature;
		}

		sealed class ProjectMechanismChoiceState {
			public ProjectFeatureState featureState;
			public ProjectMechanismsState state;
			public ProjectWizardState wizardState;
			public PresetTileState presetState;
			public RoundPanel card;
			public FeatureSwitch toggle;

			public void Toggle(object s, EventArgs e) {
				// XOR flips this feature's bit. Example: selected 1 with feature bit 2 becomes 3,
				// which shows the link combo because both low bits are set. The accept button
				// stays disabled while no bit is set.
				state.selected ^= featureState.feature.Item1;
				toggle.IsOn = (state.selected & featureState.feature.Item1) != 0;
				toggle.Invalidate();
				wizardState.wizard.SetFieldVisible(state.link, (state.selected & 3) == 3);
				((Control)wizardState.wizard.AcceptButton).Enabled = state.selected != 0;
			}

			public void Layout(object s, EventArgs e) {
				// Keeps the switch 128 pixels from the card's right edge on each layout pass.
				toggle.SetBounds(card.ClientSize.Width - 128, 13, 116, 34);
			}
		}

		sealed class ProjectCurrencyState {
			public EditDialog form;
		}

		sealed class ProjectPresetState {
			public ProjectCurrencyState currencyState;
			public PresetTileState state;
			public TextBox name;
			public ComboBox currency;
			public TextBox first, second, opening, budgetOpening;
			public TextBox date;
			public TextBox payment;
			public Project project;

			public void Currency(object sender, EventArgs args) {
				// Index 1 is EUR and every other selection is CZK, for both the labels and the
				// saved project.
				string unit = currency.SelectedIndex<0 ? "" : " ("+Logic.CurrencyUnit(currency.SelectedIndex==1?"EUR":"CZK")+")";
				if(opening != null) currencyState.form.SetFieldLabel(opening, "Počáteční půjčka"+unit);
				if(budgetOpening != null) currencyState.form.SetFieldLabel(budgetOpening, "Počáteční zůstatek rozpočtu"+unit);
			}

			public bool Validate() {
				if (currency.SelectedIndex<0) throw new Exception("Vyber měnu projektu.");
				// Preset 0 is personal, 1 is loan, and anything else is custom. Without a first
				// field the creditor is the profile name, and without a second field the debtor
				// gets a fixed label.
				var kind = state.preset==0 ? "personal" : state.preset==1 ? "loan" : "custom";
				string paymentLabel = payment==null ? "" : payment.Text.Trim();
				string creditor = first == null ? state.owner.store.Db.profileName : first.Text;
				string debtor = second == null ? "Příjemce" : second.Text;
				project = Logic.NewNamedProject(name.Text, kind, creditor, debtor, opening==null ? 0 : Logic.Money(opening.Text), paymentLabel);
				project.currency = currency.SelectedIndex==1 ? "EUR" : "CZK";
				project.startDate = MainWindow.ReadProjectDate(date);
				project.simpleLoan = state.preset == 1;
				// Preset 0 reads budgetOpening directly, so that field must exist for this preset.
				if(state.preset == 0) project.open.loan = Logic.Money(budgetOpening.Text);
				if(state.preset == 1) project.panels.RemoveAll(panel => panel.kind == "a" || panel.kind == "b");
				if(state.preset == 2) {
					project.mechanics = state.active; project.separateExpenses = state.separate; project.budgetOpening = budgetOpening==null ? 0 : Logic.Money(budgetOpening.Text);
					// Preset 2 drops the custom panel when payments are off or the payment label
					// is empty.
					if(!state.hasPayments || paymentLabel.Length == 0) project.panels.RemoveAll(panel => panel.kind == "custom");
				}
				return true;
			}

			public void Commit(Database d) {
				// When Logic.Placeholder reports a placeholder database, its projects are cleared
				// before the new project is added and selected.
				if(Logic.Placeholder(d)) d.projects.Clear();
				d.projects.Add(project);
				d.selected = project.id;
			}
		}

		sealed class LoginKeyDerivation {
			public byte[] salt;
			public string secret;

			public string Value() {
				// PBKDF2 with HMAC-SHA256 and 600000 iterations yields 32 bytes, which become 64
				// lowercase hex characters.
				using(var bytes=new Rfc2898DeriveBytes(secret, salt, 600000, HashAlgorithmName.SHA256)) return BitConverter.ToString(bytes.GetBytes(32)).Replace("-", "").ToLowerInvariant();
			}
		}

		internal static async Task<SyncLogin> AccountAsync(string action, string address, string secret, string name) {
			var derivation = new LoginKeyDerivation { secret = secret };
			// The address is trimmed and lowercased before it goes into the salt, so differently
			// cased input yields the same key.
			address = address.Trim().ToLowerInvariant();
			derivation.salt = Encoding.UTF8.GetBytes("Rozpocitano login v1:" + address);
			// Key derivation runs on the thread pool because of its iteration count. The JSON body
			// carries the derived key rather than the secret.
			string key = await Task.Run(derivation.Value), json = Logic.Encode(new { action, address, key, name });
			using (var client = SyncAccountClient())
			using (var response = await client.PostAsync(SyncAccountEndpoint, new StringContent(json, Encoding.UTF8, "application/json"))) {
				int code = (int)response.StatusCode;
				// A 202 for "register" returns null with no login, so callers must handle a null
				// result.
				if (code == 202 && action == "register")
					return null;
				// Known status codes map to specific messages. Any other non-success code gets a
				// generic message with the number.
				if (code == 401) throw new IOException("E-mail nebo heslo nesouhlasí.");
				if (code == 403) throw new SyncEmailPendingException();
				if (code == 409) throw new IOException("Účet s tímto e-mailem už existuje. Přihlas se.");
				if (code == 429) throw new IOException("Příliš mnoho pokusů. Zkus to později.");
				if (code == 400) throw new IOException("Zkontroluj e-mail a délku hesla.");
				if (code == 503) throw new IOException("Server nemohl odeslat potvrzovací e-mail.");
				if (!response.IsSuccessStatusCode) throw new IOException("Přihlášení selhalo (HTTP " + code + ").");
				string text = await response.Content.ReadAsStringAsync();
				var result = Logic.Json().Deserialize<SyncLogin>(text);
				// A missing result or an empty credential is treated as a failed login.
				if (result == null || string.IsNullOrEmpty(result.credential)) throw new IOException("Server nevrátil platné přihlášení.");
				using (new SyncClient(new Uri(SyncEndpoint), result.credential, derivation.secret)) { }
				// The returned login is filled in with the secret and the normalized address.
				result.password = derivation.secret; result.email = address;
				return result;
			}
		}
	}
}
