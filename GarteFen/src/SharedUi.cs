/*
 * Holds the app's light and dark palettes and applies them to whole control trees, then defines
 * plain record types for vault entries, categories and vault contents. Load reads the saved
 * preference into Dark; Set saves a new choice and re-themes every open form; Apply walks a tree
 * and maps each control's first-seen designer colours to the current palette. Because the mapping
 * always starts from those remembered originals, toggling back and forth never drifts. Every
 * colour property reads Dark at call time, so it must be set before Apply runs.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace GarteFen
{
public static class Theme
{
    public static bool Dark;

    // Records the designer's value once, never overwrite with translated.
    readonly static ConditionalWeakTable<Control, Original> originals = new ConditionalWeakTable<Control, Original>();

    sealed class Original
    {
        public Color back, fore, surface;
        public Original(Control c)
        {
            back = c.BackColor;
            fore = c.ForeColor;
            if (c is RoundPanel) surface = ((RoundPanel)c).Surface;
        }
    }

    static string path;
    public static Color Canvas { get { return Dark ? Color.FromArgb(17, 23, 34) : Color.FromArgb(247, 249, 253); } }
    public static Color Card { get { return Dark ? Color.FromArgb(27, 36, 51) : Color.White; } }
    public static Color Field { get { return Dark ? Color.FromArgb(21, 29, 43) : Color.White; } }
    public static Color Ink { get { return Dark ? Color.FromArgb(232, 238, 248) : Color.FromArgb(27, 42, 67); } }
    public static Color Muted { get { return Dark ? Color.FromArgb(164, 179, 201) : Color.FromArgb(108, 122, 145); } }
    public static Color Line { get { return Dark ? Color.FromArgb(61, 76, 98) : Color.FromArgb(218, 226, 238); } }
    public static Color Accent { get { return Dark ? Color.FromArgb(77, 108, 242) : Color.FromArgb(31, 65, 232); } }
    public static Color Link { get { return Dark ? Color.FromArgb(160, 185, 255) : Color.FromArgb(31, 65, 232); } }
    public static Color Selection { get { return Dark ? Color.FromArgb(46, 64, 103) : Color.FromArgb(233, 239, 255); } }
    public static Color Hover { get { return Dark ? Color.FromArgb(35, 47, 66) : Color.FromArgb(243, 246, 253); } }
    public static Color Disabled { get { return Dark ? Color.FromArgb(34, 42, 55) : Color.FromArgb(240, 243, 248); } }
    public static Color Hero { get { return Dark ? Color.FromArgb(31, 49, 82) : Color.FromArgb(21, 42, 80); } }
    public static Color Surface { get { return Field; } }
    public static Color Text { get { return Ink; } }
    public static Color Watermark { get { return Dark ? Color.FromArgb(24, 255, 255, 255) : Color.FromArgb(18, 27, 42, 67); } }
    public const int Gap = 12;

    // The colour a control is drawn on: the surface of the nearest rounded panel, else the first
    // opaque background up the parent chain, else the canvas.
    public static Color ParentSurface(Control c)
    {
        // Starts at the parent, not the control itself; a form whose background is not fully
        // opaque yields Canvas rather than its own colour.
        for (Control p = c == null ? null : c.Parent; p != null; p = p.Parent)
        {
            if (p is RoundPanel) return ((RoundPanel)p).Surface;
            if (p is Form) return p.BackColor.A == 255 ? p.BackColor : Canvas;
            if (p.BackColor.A == 255) return p.BackColor;
        }
        return Canvas;
    }
    public static ContextMenuStrip Menu()
    {
        var menu = new ContextMenuStrip { ShowImageMargin = false, Font = new Font("Segoe UI", 10), BackColor = Card, ForeColor = Ink };
        // MenuColors reads the palette on every call, so renderer colours follow later toggles,
        // while the menu's own BackColor and ForeColor are fixed at creation.
        menu.Renderer = new ToolStripProfessionalRenderer(new MenuColors());
        // Runs for items added after creation, giving each one the palette and padding current at
        // that moment.
        menu.ItemAdded += (s, e) => { e.Item.ForeColor = Ink; e.Item.BackColor = Card; e.Item.Padding = new Padding(4, 6, 4, 6); };
        return menu;
    }
    sealed class MenuColors : ProfessionalColorTable
    {
        public override Color MenuItemSelected { get { return Selection; } }
        public override Color MenuItemBorder { get { return Selection; } }
        public override Color MenuBorder { get { return Line; } }
        public override Color ToolStripDropDownBackground { get { return Card; } }
    }
    public static Label Label(string text, Rectangle bounds)
    {
        return new Label { Text = text, Bounds = bounds, Font = new Font("Segoe UI", 10), ForeColor = Ink, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleLeft };
    }

    public static void Load(string root)
    {
        path = System.IO.Path.Combine(root, "vzhled.json");
        // A missing file means dark; an unreadable file or any deserialisation failure falls back
        // to light.
        try { Dark = !System.IO.File.Exists(path) || Logic.Json().Deserialize<ThemePreference>(System.IO.File.ReadAllText(path)).dark; }
        catch { Dark = false; }
    }
    public static void Set(bool dark)
    {
        // Nothing is written until Load has set path; a write failure throws before Dark changes,
        // leaving the old theme in place.
        if (path != null)
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            Store.Atomic(path, Logic.Encode(new ThemePreference { dark = dark }));
        }
        Dark = dark;
        foreach (Form form in Application.OpenForms) Apply(form);
    }
    public static string ToggleLabel { get { return Dark ? "Světlý vzhled" : "Tmavý vzhled"; } }

    // Background resolves through original. Default white-like becomes that surface, intentional saturated colors pass through.
    static Color Background(Color c)
    {
        // Colours that are not fully opaque pass through untouched. Color equality also compares
        // the known-colour state, so named Color.White takes the Card branch while an unnamed ARGB
        // white falls to the near-white test: (250, 250, 250) becomes Canvas.
        if (c.A < 255) return c;
        // Both the light and dark Card values map back to Card, so a control designed in either
        // mode lands on the current card colour; the same holds for Field and Canvas below.
        if (c == Color.White || c == Color.FromArgb(27, 36, 51)) return Card;
        if (c == Color.FromArgb(21, 29, 43)) return Field;
        if (c == Color.FromArgb(17, 23, 34) || (c.R >= 240 && c.G >= 240 && c.B >= 240)) return Canvas;
        return c;
    }
    // Foreground maps each designer color by its role, including intentional
    // colored text: links and success equivalents.
    static Color Foreground(Color c)
    {
        if (c == Color.White) return c;
        if (c == Color.FromArgb(232, 238, 248)) return Ink;
        if (c == Color.FromArgb(164, 179, 201)) return Muted;
        // The dark-mode green below stays green in dark mode and turns back in light mode.
        if (c == Color.FromArgb(101, 218, 167)) return Dark ? c : Color.FromArgb(23, 120, 80);
        // Tests run in order and the first hit wins. For example, (31, 65, 232) has B above 150
        // and above 1.4 × 31, so it becomes Link.
        if (c.B > 150 && c.B > c.R * 1.4) return Link;
        // (23, 120, 80) turns into the dark green only in dark mode; in light mode it fails every
        // later test and returns unchanged.
        if (c.G > c.R * 1.5 && c.G > c.B && Dark) return Color.FromArgb(101, 218, 167);
        // For example, (60, 80, 120) counts as dark body text and becomes Ink, while a greyish
        // (120, 120, 130) fails this test and becomes Muted below.
        if (c.R < 90 && c.G < 110 && c.B < 140) return Ink;
        if (c.R >= 80 && c.R < 180 && Math.Abs(c.R - c.G) < 45) return Muted;
        return c;
    }

    public static void Apply(Control root)
    {
        ApplyTree(root);
        // Invalidating children too repaints owner-drawn controls that read Theme during painting.
        root.Invalidate(true);
        var form = root as Form;
        // The title-bar call needs a window handle; AddStartupSwitch hooks HandleCreated so forms
        // themed before that point get it later. Any failure is ignored.
        if (form != null && form.IsHandleCreated)
        {
            try { int dark = Dark ? 1 : 0; DwmSetWindowAttribute(form.Handle, 20, ref dark, 4); }
            catch { }
        }
    }
    static void ApplyTree(Control c)
    {
        var orig = originals.GetValue(c, o => new Original(o));
        var round = c as RoundPanel;
        if (round != null)
        {
            // A panel counts as hero when its original surface equals either mode's Hero value;
            // hero panels keep a borderless hero fill.
            bool hero = orig.surface == Color.FromArgb(21, 42, 80) || orig.surface == Color.FromArgb(31, 49, 82);
            round.Surface = hero ? Hero : c is FieldFrame ? Field : Card;
            round.BorderColor = hero ? Hero : Line;
        }
        if (c is Form) c.BackColor = Canvas;
        else if (c is TextBoxBase || c is ListBox || c is ComboBox) c.BackColor = Field;
        else if (!(c is NiceButton) && !(c is RoundPanel)) c.BackColor = Background(orig.back);
        c.ForeColor = Foreground(orig.fore);

        var grid = c as DataGridView;
        if (grid != null)
        {
            grid.BackgroundColor = Card;
            grid.GridColor = Line;
            grid.DefaultCellStyle.BackColor = Card;
            grid.DefaultCellStyle.ForeColor = Ink;
            grid.DefaultCellStyle.SelectionBackColor = Selection;
            grid.DefaultCellStyle.SelectionForeColor = Ink;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Hover;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Muted;
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Hover;
            grid.EnableHeadersVisualStyles = false;
            grid.RowsDefaultCellStyle.SelectionBackColor = Selection;
            grid.RowsDefaultCellStyle.SelectionForeColor = Ink;
            grid.AlternatingRowsDefaultCellStyle.SelectionBackColor = Selection;
            grid.AlternatingRowsDefaultCellStyle.SelectionForeColor = Ink;
            grid.RowTemplate.DefaultCellStyle.SelectionBackColor = Selection;
            grid.RowTemplate.DefaultCellStyle.SelectionForeColor = Ink;
            grid.RowsDefaultCellStyle.BackColor = Card;
            grid.RowsDefaultCellStyle.ForeColor = Ink;
            grid.AlternatingRowsDefaultCellStyle.BackColor = Card;
            grid.RowTemplate.DefaultCellStyle.BackColor = Card;
            foreach (DataGridViewColumn col in grid.Columns)
            {
                col.DefaultCellStyle.SelectionBackColor = Selection;
                col.DefaultCellStyle.SelectionForeColor = Ink;
                col.DefaultCellStyle.BackColor = Card;
                col.DefaultCellStyle.ForeColor = Ink;
            }
            foreach (DataGridViewRow row in grid.Rows)
            {
                row.DefaultCellStyle.SelectionBackColor = Selection;
                row.DefaultCellStyle.SelectionForeColor = Ink;
                row.DefaultCellStyle.BackColor = Card;
                foreach (DataGridViewCell cell in row.Cells)
                {
                    cell.Style.SelectionBackColor = Selection;
                    cell.Style.SelectionForeColor = Ink;
                    cell.Style.BackColor = Card;
                    // Only explicitly set cell text colours are remapped, using the same role
                    // rules as control text; empty ones inherit Ink from the defaults.
                    if (!cell.Style.ForeColor.IsEmpty) cell.Style.ForeColor = Foreground(cell.Style.ForeColor);
                }
            }
        }
        // Recurses depth-first through every child, so a form call themes its whole tree.
        foreach (Control child in c.Controls) ApplyTree(child);
    }
    [DllImport("dwmapi.dll")]
    internal static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    // Adds the dark switch to the right of the control in the first layout cell.
    public static NiceButton AddStartupSwitch(Form form, TableLayoutPanel layout)
    {
        // The control in the top-left cell is moved into a new panel. It is added before the
        // right-docked panel, so the right panel takes its edge first and the moved control fills
        // what remains.
        var version = layout.GetControlFromPosition(0, 0);
        layout.Controls.Remove(version);

        var button = new NiceButton
        {
            Text = ToggleLabel,
            Width = 150,
            Height = 35
        };
        var line = new Panel { Dock = DockStyle.Fill };
        var right = new Panel { Dock = DockStyle.Right, Width = 160 };
        right.Controls.Add(button);
        button.Location = new Point(10, 8);
        version.Dock = DockStyle.Fill;
        line.Controls.Add(version);
        line.Controls.Add(right);
        layout.Controls.Add(line, 0, 0);
        // Toggling saves, re-themes every open form, then refreshes the label so it names the
        // opposite theme.
        button.Click += delegate
        {
            Set(!Dark);
            button.Text = ToggleLabel;
        };
        form.HandleCreated += delegate { Apply(form); };
        Apply(form);
        return button;
    }
}
public sealed class VaultEntry
{
    public string title = "", user = "", password = "", url = "", notes = "", category = "";
    public override string ToString()
    {
        return title;
    }
    // A blank search matches all records. Multiple words all must appear
    // across title, login, URL, category or notes, ignoring case and accents.
    public bool Matches(string[] terms)
    {
        // password is left out, so searches never match on it.
        var fields = new[] { title, user, url, category, notes };
        // With no terms, All returns true and every entry matches. IgnoreNonSpace drops accents,
        // so "kava" finds "Káva", and each term may match in a different field.
        return System.Linq.Enumerable.All(terms, term =>
            System.Linq.Enumerable.Any(fields, value =>
                System.Globalization.CultureInfo.InvariantCulture.CompareInfo.IndexOf(
                    value,
                    term,
                    System.Globalization.CompareOptions.IgnoreCase
                    | System.Globalization.CompareOptions.IgnoreNonSpace) >= 0));
    }
}
public sealed class VaultCategory
{
    public string name = "";
    public bool pinned;
}
public sealed class VaultContents
{
    public System.Collections.Generic.List<VaultEntry> entries
        = new System.Collections.Generic.List<VaultEntry>();
    public System.Collections.Generic.List<VaultCategory> categories
        = new System.Collections.Generic.List<VaultCategory>();
    /// <summary>
    /// Defaults apply to any field missing from loaded data, since the initialisers run before
    /// deserialisation fills the object.
    /// </summary>
    public bool lockOnIdle = true;
    public string recoveryEmail = "";
}
}
