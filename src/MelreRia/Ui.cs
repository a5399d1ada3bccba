/*
 * Shared WinForms helpers that give the application one look: a fixed palette and font, Guna
 * buttons sized to their label, message boxes that follow the right-to-left setting, and a preset
 * read-only grid. Grid attaches handlers that hide the Id column and colour and relabel the Statut
 * column. Bind, Fmt and SelId all work by column name on a grid that has already been bound, so
 * Fmt must run after Bind. ExportCsv writes whatever columns the grid currently shows.
 */
using System.Drawing;
using Guna.UI2.WinForms;

namespace MelreRia;

public static class Ui
{
    public static readonly Color Primary = Color.FromArgb(37, 99, 235);
    public static readonly Color Danger = Color.FromArgb(220, 38, 38);
    public static readonly Color Success = Color.FromArgb(22, 163, 74);
    public static readonly Color Slate = Color.FromArgb(30, 41, 59);
    public static readonly Color Bg = Color.FromArgb(248, 250, 252);
    public static readonly Color Muted = Color.FromArgb(100, 116, 139);
    public static readonly Color Line = Color.FromArgb(226, 232, 240);
    public static readonly Color Soft = Color.FromArgb(241, 245, 249);
    public static readonly Color PrimarySoft = Color.FromArgb(239, 246, 255);
    public static readonly Font F = new("Segoe UI", 9.5f);
    private static readonly Font BtnFont = new("Segoe UI", 9.5f, FontStyle.Bold);
    // couleurs rendues en boutons secondaires (fond clair, texte slate)
    private static readonly Color[] SoftColors = { Slate, Color.Gray,
        Color.FromArgb(71, 85, 105), Muted, Color.FromArgb(51, 65, 85) };
    /// <summary>
    /// Scales each channel to 88% with integer division, so Primary (37,99,235) becomes
    /// (32,87,206); alpha is dropped, so the result is opaque.
    /// </summary>
    private static Color Darker(Color c) => Color.FromArgb(c.R * 88 / 100, c.G * 88 / 100, c.B * 88 / 100);

    /// <summary>
    /// The width passed in is only a minimum; the button widens to fit its measured label plus 40
    /// px.
    /// </summary>
    public static Guna2Button Btn(string text, Action click, Color? color = null, int width = 140)
    {
        // The label is measured after it goes through Lang.T, so the width fits the text that is
        // actually shown.
        text = Lang.T(text);
        int tw = TextRenderer.MeasureText(text, BtnFont, new Size(int.MaxValue, 40),
            TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width + 40;
        var c = color ?? Primary;
        // Matching is done on ARGB values, so a colour built with FromArgb(100,116,139) counts as
        // Muted. Soft buttons get the Line fill and slate text instead of the given colour.
        bool soft = SoftColors.Any(x => x.ToArgb() == c.ToArgb());
        var b = new Guna2Button
        {
            Text = text,
            Width = Math.Max(width, tw), Height = 36, BorderRadius = 6,
            FillColor = soft ? Line : c,
            ForeColor = soft ? Color.FromArgb(51, 65, 85) : Color.White,
            Font = BtnFont,
            TextAlign = HorizontalAlignment.Center,
            Padding = Padding.Empty,
            Margin = new Padding(0, 0, 8, 8), Cursor = Cursors.Hand,
            HoverState = { FillColor = soft ? Color.FromArgb(203, 213, 225) : Darker(c) },
        };
        b.Click += (_, _) => click();
        return b;
    }

    // les MessageBox doivent se miroiter en RTL pour garder le libellé entre les bons boutons
    private static MessageBoxOptions Rtl => Lang.RTL ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign : 0;

    public static void Info(string m) =>
        MessageBox.Show(Lang.T(m), "MelreRia", MessageBoxButtons.OK, MessageBoxIcon.Information,
            MessageBoxDefaultButton.Button1, Rtl);
    public static void Warn(string m) =>
        MessageBox.Show(Lang.T(m), "MelreRia", MessageBoxButtons.OK, MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button1, Rtl);
    public static bool Ask(string m) =>
        MessageBox.Show(Lang.T(m), "MelreRia", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button1, Rtl) == DialogResult.Yes;

    /// <summary>
    /// N0 rounds each amount to a whole number in the current culture, so an HT of 12345.6 shows as
    /// 12,346 (or 12 346, depending on the culture).
    /// </summary>
    public static string Resume(Montants m, decimal tarif) =>
        $"{m.Jours} j × {tarif:N0} DA  |  HT {m.HT:N0}  |  TVA {m.TVA:N0}  |  TTC {m.TTC:N0} DA";

    public static DataGridView Grid()
    {
        var g = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            BackgroundColor = Color.White,
            BorderStyle = BorderStyle.None,
            RowHeadersVisible = false,
            EnableHeadersVisualStyles = false,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            ColumnHeadersHeight = 38,
            GridColor = Soft,
            CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
            ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None,
            Font = F,
        };
        g.RowTemplate.Height = 36;
        g.ForeColor = Color.FromArgb(51, 65, 85); // #334155 -- pas de noir pur
        g.ColumnHeadersDefaultCellStyle.BackColor = Soft;
        g.ColumnHeadersDefaultCellStyle.ForeColor = Muted;
        g.ColumnHeadersDefaultCellStyle.SelectionBackColor = Soft;
        g.ColumnHeadersDefaultCellStyle.SelectionForeColor = Muted;
        g.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        g.ColumnHeadersDefaultCellStyle.Padding = new Padding(8, 0, 8, 0);
        g.DefaultCellStyle.Padding = new Padding(8, 0, 8, 0);
        g.DefaultCellStyle.SelectionBackColor = PrimarySoft;
        g.DefaultCellStyle.SelectionForeColor = Slate;
        g.AlternatingRowsDefaultCellStyle.BackColor = Color.White;
        // Mono recrée les colonnes à la création de la grille : l'Id reste masqué
        g.DataBindingComplete += (_, _) => { if (g.Columns.Contains("Id")) g.Columns["Id"]!.Visible = false; };
        // colonne Statut colorée ; statuts BD sans accents → libellés accentués
        g.CellFormatting += (_, e) =>
        {
            // This skips header cells and non-string values such as null or DBNull.
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || e.Value is not string s) return;
            // The test is on the header text, not the column name, so a renamed header loses the
            // styling.
            if (g.Columns[e.ColumnIndex].HeaderText != "Statut") return;
            // The order matters: any status containing "retard" is red before the other tests run.
            // Statuses not listed here fall through to dark orange.
            e.CellStyle.ForeColor = s.Contains("retard") || s == "Hors service" || s == "Annule" || s == "Annulee" ? Danger
                                  : (s == "Disponible" || s == "Termine" || s == "Confirmee" || s == "Convertie") ? Success
                                  : (s == "Loue" || s == "EnCours") ? Primary
                                  : Color.DarkOrange;
            string? t = s switch
            {
                "EnCours" => "En cours",
                "Termine" => "Terminé",
                "Annule" => "Annulé",
                "Annulee" => "Annulée",
                "Confirmee" => "Confirmée",
                "Loue" => "Loué",
                _ => null,
            };
            // Unlisted statuses keep their raw value and the grid's normal formatting.
            if (t != null)
            {
                e.Value = t;
                // This tells the grid the value is final, so it does not apply its own formatting
                // on top.
                e.FormattingApplied = true;
            }
        };
        return g;
    }

    public static void Bind(DataGridView g, System.Data.DataTable t)
    {
        g.DataSource = t;
        // The Id column is also hidden here, so a grid not built by Grid still hides it after
        // binding.
        if (g.Columns.Contains("Id")) g.Columns["Id"]!.Visible = false;
    }

    public static void Fmt(DataGridView g, string fmt, params string[] cols)
    {
        // Names with no matching column are skipped silently.
        foreach (var c in cols)
            if (g.Columns.Contains(c))
            {
                g.Columns[c]!.DefaultCellStyle.Format = fmt;
                g.Columns[c]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
    }

    /// <summary>
    /// Returns null when there is no current row, no Id column, or an empty Id. A non-numeric Id
    /// makes Convert.ToInt32 throw.
    /// </summary>
    public static int? SelId(DataGridView g)
        => g.CurrentRow is { } r && g.Columns.Contains("Id") && r.Cells["Id"].Value is { } v && v != DBNull.Value
            ? Convert.ToInt32(v) : null;

    // exporte les colonnes visibles (CSV, séparateur ;, UTF-8 BOM pour Excel)
    public static void ExportCsv(DataGridView g, string defaultName)
    {
        using var dlg = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = defaultName };
        // Cancelling writes nothing and shows no message.
        if (dlg.ShowDialog() != DialogResult.OK) return;
        var cols = g.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).ToList();
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(string.Join(";", cols.Select(c => Csv(c.HeaderText))));
        // Every grid row is written using the raw cell value formatted by the current culture, so
        // formats set by Fmt do not apply here.
        foreach (DataGridViewRow r in g.Rows)
            sb.AppendLine(string.Join(";", cols.Select(c => Csv(Convert.ToString(r.Cells[c.Index].Value, System.Globalization.CultureInfo.CurrentCulture)))));
        // The BOM is written so Excel reads the file as UTF-8; an existing file is overwritten.
        System.IO.File.WriteAllText(dlg.FileName, sb.ToString(), new System.Text.UTF8Encoding(true));
        Info("Export terminé.");
    }
    /// <summary>
    /// Every field is quoted and inner quotes are doubled, so a"b becomes "a""b", and null becomes
    /// "".
    /// </summary>
    private static string Csv(string? s) => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";
}
