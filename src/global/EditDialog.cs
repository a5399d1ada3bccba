/*
 * Builds a modal editing form from a list of field descriptions and returns the edited values
 * keyed by field key. The constructor creates each editor through Make, records it in _c, hooks
 * its change event and lays it out as a label plus editor in a four-column table. Values reads the
 * editors back, converting by field type. Ok checks required fields, passes the values to Save and
 * closes with OK only if Save does not throw. Changed reports edits and is silenced while _loading
 * is set; the Set methods let callers repopulate editors while the form is open.
 */
namespace MelreRia;

public class EditDialog : LForm
{
    /// <summary>
    /// Editors keyed by Field.Key, which Values, Ok and every Set method index into. A repeated key
    /// keeps only the last editor, so both fields then read that one control.
    /// </summary>
    readonly Dictionary<string, Control> _c = new();
    readonly List<Field> _fields;
    /// <summary>
    /// True until the form is first shown, and again for the duration of SetItems and SetNum, so
    /// values set by code do not raise Changed.
    /// </summary>
    bool _loading = true;

    /// <summary>
    /// Receives the validated values from Ok. Throwing InvalidOperationException or SqliteException
    /// keeps the dialog open and shows a warning.
    /// </summary>
    public Action<Dictionary<string, object?>>? Save;
    public Action<EditDialog>? Changed;
    /// <summary>
    /// Assigned only after Save returns normally, so it stays null on cancel.
    /// </summary>
    public Dictionary<string, object?>? Result;

    public EditDialog(string title, List<Field> fields, string okText = "Enregistrer")
    {
        _fields = fields;
        Text = title; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false; Font = Ui.F; BackColor = Color.White;
        // Any half-width field switches to two label/editor pairs per row and widens the window
        // from 640 to 800 pixels.
        bool twoCols = fields.Any(f => f.IsHalf);
        int w = twoCols ? 800 : 640;
        var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, AutoScroll = true,
                                       Padding = new Padding(16, 6, 16, 0) };
        if (twoCols)
        { t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 125));
          t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
          t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 125));
          t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); }
        else { t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
               t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
               t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 0));
               t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 0)); }
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 70, BackColor = Ui.Bg };
        // Each row gets a fixed height, and the running total later sizes the window.
        int total = 0; void addRow(int h) { t.RowStyles.Add(new RowStyle(SizeType.Absolute, h)); total += h; }
        int r = 0;
        for (int idx = 0; idx < fields.Count; idx++)
        {
            var f = fields[idx];
            // In two-column mode an unlabeled Info field goes into the bottom bar instead of the
            // table, and it is never hooked for changes.
            if (twoCols && f.Type == FT.Info && string.IsNullOrEmpty(f.Label))
            {   // Aperçu condensé à droite des boutons, dans la barre du bas
                var ctrl = Make(f);
                ctrl.Dock = DockStyle.None; ctrl.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                // Starting at x = 300 clears OK (16–166) and Cancel (176–286). The width w − 316
                // leaves a 16-pixel right margin, for example 800 − 316 = 484, ending at x = 784.
                ctrl.SetBounds(Lang.RTL ? 16 : 300, 8, w - 316, 54);
                ctrl.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
                _c[f.Key] = ctrl; bottom.Controls.Add(ctrl); continue;
            }
            if (!string.IsNullOrEmpty(f.SectionTitle))
            {   // Titre de section qui chevauche les deux colonnes
                addRow(38);
                var sec = new Label { Text = f.SectionTitle.ToUpper(), Dock = DockStyle.Fill, TextAlign = ContentAlignment.BottomLeft,
                    ForeColor = Ui.Muted, Font = new Font("Segoe UI", 8.5F, FontStyle.Bold), Padding = new Padding(0, 0, 0, 4) };
                sec.Paint += (_, e) => { using var p = new Pen(Ui.Line); e.Graphics.DrawLine(p, 0, sec.Height - 1, sec.Width, sec.Height - 1); };
                t.Controls.Add(sec, 0, r); t.SetColumnSpan(sec, 4); r++;
            }
            // A half field shares its row only with a following half field that does not open a
            // new section. A half field left alone keeps a one-column editor, and columns 2–3 stay
            // empty.
            Field? second = f.IsHalf && idx + 1 < fields.Count && fields[idx + 1].IsHalf
                         && string.IsNullOrEmpty(fields[idx + 1].SectionTitle) ? fields[idx + 1] : null;
            // The shared row takes the taller height, so a Memo (90) beside a Text field (40)
            // gives a 90-pixel row.
            int rh = RowHeight(f); if (second != null) rh = Math.Max(rh, RowHeight(second));
            addRow(rh);
            AddField(t, f, r, 0);
            // idx++ skips the paired field so it is not laid out twice.
            if (second != null) { AddField(t, second, r, 2); idx++; }
            r++;
        }
        var ok = Ui.Btn(okText, Ok, Ui.Primary, 150);
        var cancel = Ui.Btn("Annuler", () => { DialogResult = DialogResult.Cancel; Close(); }, Color.Gray, 110);
        ok.Location = new Point(16, 17); cancel.Location = new Point(ok.Right + 10, 17);
        // In right-to-left mode the buttons are re-anchored on every resize: OK sits 16 pixels
        // from the right edge, and Cancel sits 10 pixels to its left.
        if (Lang.RTL) bottom.Resize += (_, _) => { ok.Left = bottom.Width - ok.Width - 16; cancel.Left = ok.Left - cancel.Width - 10; };
        bottom.Controls.Add(ok); bottom.Controls.Add(cancel);
        Controls.Add(t); Controls.Add(bottom);
        // The height is the rows, plus the 70-pixel bar, plus a 24-pixel margin, capped at the
        // work area minus 90 (or 720 with no primary screen); beyond that the table scrolls. Five
        // 40-pixel rows give 200 + 94 = 294.
        int maxH = (Screen.PrimaryScreen == null ? 720 : Screen.PrimaryScreen.WorkingArea.Height - 90);
        ClientSize = new Size(w, Math.Min(total + 70 + 24, maxH));
        // Enter is handled by the KeyDown handler below rather than by an AcceptButton.
        AcceptButton = null;
        // KeyPreview lets the form see Escape and Enter before the focused editor does.
        KeyPreview = true;
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; DialogResult = DialogResult.Cancel; Close(); return; }
            if (e.KeyCode != Keys.Enter) return;
            var a = ActiveControl;   // ne pas voler l'Entrée au multilignes, aux listes ouvertes ni aux boutons
            if (a is TextBoxBase { Multiline: true } || a is Guna.UI2.WinForms.Guna2TextBox { Multiline: true }
                || (a is ComboBox { DroppedDown: true }) || a is Button) return;
            // Any other Enter submits through Ok, exactly like clicking the button.
            e.SuppressKeyPress = true; Ok();
        };
        // Clearing _loading only once the form is shown keeps the initial values assigned in Make
        // from raising Changed. Changed then fires once so handlers start from the loaded values.
        Shown += (_, _) => { _loading = false; Changed?.Invoke(this); };
    }

    /// <summary>
    /// Memo rows are 90 pixels, Picture rows 110, and every other type 40.
    /// </summary>
    static int RowHeight(Field f) => f.Type switch { FT.Memo => 90, FT.Picture => 110, _ => 40 };

    /// <summary>
    /// The label goes in col and the editor in col + 1. A full-width editor spans three columns,
    /// while an unlabeled Info field spans the whole row from column 0.
    /// </summary>
    void AddField(TableLayoutPanel t, Field f, int row, int col)
    {
        var ctrl = Make(f);
        ctrl.Margin = new Padding(3, 4, 3, 4);
        _c[f.Key] = ctrl; Hook(ctrl);
        if (f.Type == FT.Info && string.IsNullOrEmpty(f.Label))
        { t.Controls.Add(ctrl, 0, row); t.SetColumnSpan(ctrl, 4); return; }
        var lbl = new Label { Text = f.Label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
        t.Controls.Add(lbl, col, row); t.Controls.Add(ctrl, col + 1, row); t.SetColumnSpan(ctrl, f.IsHalf ? 1 : 3);
    }

    Control Make(Field f)
    {
        switch (f.Type)
        {
            case FT.Actions:
                var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, FlowDirection = FlowDirection.LeftToRight };
                // Each chip passes this dialog to its action, so the action can call Values or the
                // Set methods.
                foreach (var (text, act) in f.ChipList) { var btn = Ui.Btn(text, () => act(this), System.Drawing.Color.FromArgb(71, 85, 105), 60);
                                                          btn.Height = 28; btn.Margin = new Padding(0, 4, 6, 0); flow.Controls.Add(btn); }
                return flow;
            case FT.Picture:
                return new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White,
                                        BorderStyle = BorderStyle.FixedSingle, Image = f.Value as System.Drawing.Image };
            case FT.Memo:
                return new Guna.UI2.WinForms.Guna2TextBox { Multiline = true, Dock = DockStyle.Fill,
                                                            Text = Convert.ToString(f.Value) ?? "", ScrollBars = ScrollBars.Vertical };
            case FT.Password:
                return new Guna.UI2.WinForms.Guna2TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true,
                                                            Text = Convert.ToString(f.Value) ?? "" };
            case FT.Int:
                // The range is 0 to 100,000,000; a starting value outside it makes the Value
                // assignment throw. A null value becomes 0.
                return new NumericUpDown { Dock = DockStyle.Fill, Maximum = 100000000, Minimum = 0, ThousandsSeparator = true,
                                           Value = Convert.ToDecimal(f.Value ?? 0) };
            case FT.Dec:
                return new NumericUpDown { Dock = DockStyle.Fill, Maximum = 1000000000, Minimum = 0, DecimalPlaces = 2, ThousandsSeparator = true,
                                           Value = Convert.ToDecimal(f.Value ?? 0m) };
            case FT.Date:
                { var d = new DateTimePicker { Dock = DockStyle.Fill, Format = DateTimePickerFormat.Custom, CustomFormat = "dd/MM/yyyy" };
                  d.Value = f.Value is DateTime dv ? dv : DateTime.Today;
                  return d; }
            case FT.DateTime:
                { var d = new DateTimePicker { Dock = DockStyle.Fill, Format = DateTimePickerFormat.Custom, CustomFormat = "dd/MM/yyyy HH:mm" };
                  d.Value = f.Value is DateTime dv ? dv : DateTime.Now;
                  return d; }
            case FT.NDate:
                { var d = new DateTimePicker { Dock = DockStyle.Fill, Format = DateTimePickerFormat.Custom, CustomFormat = "dd/MM/yyyy", ShowCheckBox = true };
                  d.Value = f.Value is DateTime dv ? dv : DateTime.Today;
                  d.Checked = f.Value is DateTime;
                  return d; }
            case FT.Combo:
                { var cb = new Guna.UI2.WinForms.Guna2ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, Font = Ui.F };
                  foreach (var it in f.Items) cb.Items.Add(it);
                  // The match uses Equals on Item.Key, so the stored value must have the key's
                  // exact type, since a boxed int 1 does not equal a boxed long 1. With no match,
                  // the first item is selected.
                  Item? sel = null; foreach (var it in f.Items) if (Equals(it.Key, f.Value)) { sel = it; break; }
                  if (sel is not null) cb.SelectedItem = sel; else if (cb.Items.Count > 0) cb.SelectedIndex = 0;
                  return cb; }
            case FT.Check:
                return new CheckBox { Dock = DockStyle.Fill, Checked = f.Value is bool b && b };
            case FT.Info:
                return new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
                                   ForeColor = Ui.Primary, Font = new Font("Segoe UI", 10F, FontStyle.Bold), Text = Convert.ToString(f.Value) ?? "" };
            default:
                var tb = new Guna.UI2.WinForms.Guna2TextBox { Dock = DockStyle.Fill, Text = Convert.ToString(f.Value) ?? "" };
                // Covers Text and any other unlisted type. Suggestions turn on append-style
                // autocomplete from the given strings.
                if (f.Suggestions != null)
                {
                    var ac = new System.Windows.Forms.AutoCompleteStringCollection();
                    ac.AddRange(f.Suggestions);
                    tb.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
                    tb.AutoCompleteSource = AutoCompleteSource.CustomSource;
                    tb.AutoCompleteCustomSource = ac;
                }
                return tb;
        }
    }

    /// <summary>
    /// Controls matching none of these cases, such as labels, pictures and action panels, never
    /// raise Changed.
    /// </summary>
    void Hook(Control c)
    {
        switch (c)
        {
            case NumericUpDown n: n.ValueChanged += (_, _) => NotifyChanged(); break;
            case DateTimePicker d: d.ValueChanged += (_, _) => NotifyChanged(); break;
            case ComboBox cb: cb.SelectedIndexChanged += (_, _) => NotifyChanged(); break;
            case CheckBox ch: ch.CheckedChanged += (_, _) => NotifyChanged(); break;
            case TextBoxBase tx: tx.TextChanged += (_, _) => NotifyChanged(); break;
        }
    }

    /// <summary>
    /// Drops seconds and fractions, so 14:35:47.120 becomes 14:35:00.
    /// </summary>
    static DateTime Trunc(DateTime v) => new(v.Year, v.Month, v.Day, v.Hour, v.Minute, 0);

    public Dictionary<string, object?> Values()
    {
        var d = new Dictionary<string, object?>();
        foreach (var f in _fields)
        {
            var c = _c[f.Key];
            // Text and Memo are trimmed, while Password is kept exactly as typed. Int casts the
            // decimal to int, and Info, Picture and Actions yield null.
            d[f.Key] = f.Type switch
            {
                FT.Text or FT.Memo => c.Text.Trim(),
                FT.Password => c.Text,
                FT.Int => (int)((NumericUpDown)c).Value,
                FT.Dec => ((NumericUpDown)c).Value,
                FT.Date => ((DateTimePicker)c).Value.Date,
                FT.DateTime => Trunc(((DateTimePicker)c).Value),
                FT.NDate => ((DateTimePicker)c).Checked ? ((DateTimePicker)c).Value.Date : null,
                FT.Combo => (((ComboBox)c).SelectedItem as Item)?.Key,
                FT.Check => ((CheckBox)c).Checked,
                _ => null
            };
        }
        return d;
    }

    /// <summary>
    /// Rebuilds a combo's list and keeps the current selection's key unless select is given; if no
    /// item matches, it picks the first item.
    /// </summary>
    public void SetItems(string key, IEnumerable<Item> items, object? select = null)
    {
        var cb = (ComboBox)_c[key];
        var want = select ?? (cb.SelectedItem as Item)?.Key;
        // The previous flag is restored afterwards rather than cleared, so a call made before the
        // form is shown does not end loading early.
        bool was = _loading; _loading = true; cb.Items.Clear();
        foreach (var it in items) cb.Items.Add(it);
        Item? pick = null; foreach (Item it in cb.Items) if (Equals(it.Key, want)) { pick = it; break; }
        if (pick is not null) cb.SelectedItem = pick; else if (cb.Items.Count > 0) cb.SelectedIndex = 0;
        _loading = was;
    }

    /// <summary>
    /// Unlike SetItems and SetNum, this leaves _loading alone, so after the form is shown it raises
    /// Changed.
    /// </summary>
    public void SetDate(string key, DateTime v) => ((DateTimePicker)_c[key]).Value = v;

    /// <summary>
    /// The value is clamped into the editor's range, so −5 becomes 0 and 2,000,000,000 on an Int
    /// field becomes 100,000,000.
    /// </summary>
    public void SetNum(string key, decimal v)
    { var n = (NumericUpDown)_c[key]; bool was = _loading; _loading = true; n.Value = Math.Min(Math.Max(v, n.Minimum), n.Maximum); _loading = was; }

    public void SetInfo(string key, string text) => ((Label)_c[key]).Text = text;
    public void SetPicture(string key, System.Drawing.Image? img) => ((PictureBox)_c[key]).Image = img;

    void Ok()
    {
        var vals = Values();
        foreach (var f in _fields.Where(x => x.Required))
        {
            var v = vals[f.Key];
            // A field counts as missing only when its value is null or a blank string, so Int 0
            // and an unchecked Check pass. Only the first missing field is reported.
            if (v is not null && !(v is string s && string.IsNullOrWhiteSpace(s))) continue;
            Ui.Warn("« " + f.Label + " » est obligatoire.");
            return;
        }
        // A SQLITE_CONSTRAINT error gets a duplicate-or-missing-link message. Exception types
        // other than these two are not caught here.
        try { Save?.Invoke(vals); }
        catch (InvalidOperationException ex) { Ui.Warn(ex.Message); return; }
        catch (Microsoft.Data.Sqlite.SqliteException ex)
        { Ui.Warn(ex.SqliteErrorCode == SQLitePCL.raw.SQLITE_CONSTRAINT ? "Enregistrement impossible : cette valeur existe déjà ou une donnée liée est requise."
                                           : "Erreur base de données : " + ex.Message); return; }
        Result = vals; DialogResult = DialogResult.OK; Close();
    }

    /// <summary>
    /// Every hooked editor funnels through here, so the _loading check silences all of them at
    /// once.
    /// </summary>
    void NotifyChanged() { if (!_loading) Changed?.Invoke(this); }
}
