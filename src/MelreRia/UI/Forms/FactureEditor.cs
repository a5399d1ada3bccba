/*
 * Edits a FactureDraft: Lire copies the header fields and the editable lines grid into the draft,
 * and Totaux recomputes totals from it after each change. Only Valider stores the draft, through
 * FacturationService, and closes with OK; Apercu prints a preview of the draft without saving it.
 * Ouvrir shows the form modally and returns the stored id.
 */
namespace MelreRia;

/// <summary>Vérification d'une facture avant sa génération, ou modification d'une facture émise :
/// client facturé, date, TVA, timbre, notes et lignes. Rien n'est enregistré avant le bouton de validation.</summary>
public class FactureEditor : LForm
{
    readonly FactureDraft _d;
    readonly TextBox _nom = new(), _adr = new(), _nif = new(), _notes = new() { Multiline = true, ScrollBars = ScrollBars.Vertical };
    readonly DateTimePicker _date = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "dd/MM/yyyy" };
    readonly NumericUpDown _tva = new() { DecimalPlaces = 2, Maximum = 100 }, _timbre = new() { DecimalPlaces = 2, Maximum = 1000000, ThousandsSeparator = true };
    readonly DataGridView _lignes = Ui.Grid();
    readonly Label _totaux = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 10f, FontStyle.Bold), ForeColor = Ui.Slate };
    readonly Label _conforme = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
    /// <summary>
    /// _id is set only by a successful Valider.
    /// </summary>
    int? _id;

    /// <summary>Id de la facture enregistrée, ou null si l'utilisateur a annulé.</summary>
    public static int? Ouvrir(FactureDraft d)
    {
        using var f = new FactureEditor(d);
        // Any close other than OK, including the window's close button, returns null.
        return f.ShowDialog() == DialogResult.OK ? f._id : null;
    }

    FactureEditor(FactureDraft d)
    {
        _d = d;
        // A null FactureId means a new invoice; the title and the main button's text follow from
        // it.
        Text = d.FactureId == null ? "Nouvelle facture - vérification avant génération" : "Modifier la facture " + d.Numero;
        StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(860, 640); MinimizeBox = false; ShowInTaskbar = false;
        Font = Ui.F; BackColor = Color.White;
        _nom.Text = d.ClientNom; _adr.Text = d.ClientAdresse; _nif.Text = d.ClientNIF; _notes.Text = d.Notes;
        _date.Value = d.Date; _tva.Value = d.TauxTVA; _timbre.Value = d.Timbre;

        var t = new TableLayoutPanel { Dock = DockStyle.Top, Height = 250, ColumnCount = 4, Padding = new Padding(16, 8, 16, 0) };
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120)); t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110)); t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        var titre = new Label { Text = $"Contrat {d.ContratNumero}  ·  {d.VehiculeLibelle}", Dock = DockStyle.Fill, ForeColor = Ui.Primary,
                                Font = new Font("Segoe UI", 11f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
        t.Controls.Add(titre, 0, 0); t.SetColumnSpan(titre, 4);
        // add puts the label in column col and the control in col+1. A span of 3 makes the control
        // cover the rest of the four-column table.
        void add(string label, Control c, int col, int row, int span = 1)
        {
            c.Dock = DockStyle.Fill;
            t.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, col, row);
            t.Controls.Add(c, col + 1, row); t.SetColumnSpan(c, span);
        }
        add("Client facturé", _nom, 0, 1, 3);
        add("Adresse", _adr, 0, 2, 3);
        add("NIF / RC", _nif, 0, 3); add("Date facture", _date, 2, 3);
        add("TVA (%)", _tva, 0, 4); add("Timbre (DA)", _timbre, 2, 4);
        add("Notes / mentions", _notes, 0, 5, 3);
        // Row 0 holds the title and rows 1 to 4 the single-line fields, all 36 px high; row 5, the
        // notes, is 56 px.
        for (int i = 0; i < 6; i++) t.RowStyles.Add(new RowStyle(SizeType.Absolute, i == 5 ? 56 : 36));

        _lignes.ReadOnly = false; _lignes.AllowUserToDeleteRows = true;
        _lignes.SelectionMode = DataGridViewSelectionMode.CellSelect;
        // A fill weight of 260, against the default 100 of the other columns, gives the
        // description most of the width.
        _lignes.Columns.Add("des", "Désignation"); _lignes.Columns["des"]!.FillWeight = 260;
        foreach (var (k, h) in new[] { ("q", "Quantité"), ("pu", "Prix unitaire HT (DA)"), ("tot", "Total HT (DA)") })
        {
            _lignes.Columns.Add(k, h);
            _lignes.Columns[k]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        }
        // The total is computed by Lire, so it cannot be edited.
        _lignes.Columns["tot"]!.ReadOnly = true;
        var gridPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 8, 16, 0) };
        gridPanel.Controls.Add(_lignes);

        var resume = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 56, ColumnCount = 1, Padding = new Padding(16, 0, 16, 0) };
        resume.Controls.Add(_totaux, 0, 0); resume.Controls.Add(_conforme, 0, 1);
        var bas = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 64, BackColor = Ui.Bg, Padding = new Padding(16, 14, 16, 0) };
        bas.Controls.Add(Ui.Btn(d.FactureId == null ? "Générer la facture" : "Enregistrer les modifications", Valider, Ui.Primary, 200));
        bas.Controls.Add(Ui.Btn("Aperçu / imprimer", Apercu, Ui.Slate, 170));
        bas.Controls.Add(Ui.Btn("Annuler", () => { DialogResult = DialogResult.Cancel; Close(); }, Color.Gray, 110));

        // The grid panel is added first so it is laid out last and fills what the top table and
        // the two bottom panels leave. The button bar, added last, sits at the very bottom with
        // the totals above it.
        Controls.Add(gridPanel); Controls.Add(t); Controls.Add(resume); Controls.Add(bas);
        // Totals follow every cell edit, row deletion, and VAT or stamp change.
        _lignes.CellEndEdit += (_, _) => Totaux();
        _lignes.RowsRemoved += (_, _) => Totaux();
        _tva.ValueChanged += (_, _) => Totaux(); _timbre.ValueChanged += (_, _) => Totaux();
        var lignes = d.Lignes.ToList();
        Shown += (_, _) =>   // une fois la grille créée (Mono vide une grille remplie avant)
        {
            // Quantity and price are written with at most two decimals and no grouping, so Nombre
            // can read them back.
            foreach (var l in lignes) _lignes.Rows.Add(l.Designation, l.Quantite.ToString("0.##"), l.PrixUnitaireHT.ToString("0.##"), l.TotalHT.ToString("N2"));
            _lignes.AllowUserToAddRows = true;   // ligne vide en bas pour ajouter un article
            Totaux();
        };
    }

    /// <summary>
    /// Spaces, no-break spaces and narrow no-break spaces are stripped, a comma becomes a dot, and
    /// the text is parsed with the invariant culture; anything unparsable counts as 0. Example: "1
    /// 234,50" becomes "1234.50", which gives 1234.50.
    /// </summary>
    static decimal Nombre(object? v) =>
        decimal.TryParse(Convert.ToString(v)?.Replace(" ", "").Replace("\u00a0", "").Replace("\u202f", "").Replace(',', '.'),
            System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var x) ? x : 0;

    /// <summary>Reporte la saisie dans le brouillon (les lignes sans désignation ni montant sont ignorées).</summary>
    void Lire(bool verifier)
    {
        // The draft's lines are rebuilt from scratch on every call, so the grid is their only
        // source.
        _d.ClientNom = _nom.Text.Trim(); _d.ClientAdresse = _adr.Text.Trim(); _d.ClientNIF = _nif.Text.Trim(); _d.Notes = _notes.Text.Trim();
        _d.Date = _date.Value.Date; _d.TauxTVA = _tva.Value; _d.Timbre = _timbre.Value;
        _d.Lignes = new List<FactureLigne>();
        foreach (DataGridViewRow r in _lignes.Rows)
        {
            // The empty add-row at the bottom of the grid is skipped.
            if (r.IsNewRow) continue;
            var l = new FactureLigne { Designation = Convert.ToString(r.Cells["des"].Value)?.Trim() ?? "", Quantite = Nombre(r.Cells["q"].Value), PrixUnitaireHT = Nombre(r.Cells["pu"].Value) };
            // A line with no description and a zero total is treated as blank and dropped. With a
            // total but no description, it throws only when verifier is true. Example: quantity 2
            // at 1500 with no description counts in the live totals but is rejected at preview and
            // save.
            if (l.Designation.Length == 0 && l.TotalHT == 0) continue;
            if (l.Designation.Length == 0 && verifier) throw new InvalidOperationException("Chaque ligne doit avoir une désignation.");
            // The total cell is rewritten from the line's TotalHT, so a typed quantity or price
            // shows its result after each edit.
            r.Cells["tot"].Value = l.TotalHT.ToString("N2");
            _d.Lignes.Add(l);
        }
    }

    void Totaux()
    {
        // Reading without checks lets incomplete lines stay on screen while totals update.
        Lire(false);
        _totaux.Text = $"Total HT : {_d.HT:N2} DA  |  TVA : {_d.TVA:N2} DA  |  Timbre : {_d.Timbre:N2} DA  |  TOTAL TTC : {_d.TTC:N2} DA";
        // The invoice HT must equal the contract HT exactly. Any difference replaces the
        // conformity message with the contract total in orange.
        bool ok = _d.HT == _d.ContratHT;
        _conforme.ForeColor = ok ? Ui.Success : Color.DarkOrange;
        _conforme.Text = ok ? $"Conforme au contrat (total HT {_d.ContratHT:N0} DA)." : $"Total HT du contrat : {_d.ContratHT:N0} DA.";
    }

    void Apercu()
    {
        // A preview needs a description on every kept line and at least one line.
        try { Lire(true); } catch (InvalidOperationException e) { Ui.Warn(e.Message); return; }
        if (_d.Lignes.Count == 0) { Ui.Warn("Ajoutez au moins une ligne pour afficher l'aperçu."); return; }
        Impression.Facture(_d, true);
    }

    void Valider()
    {
        // If validation or saving throws InvalidOperationException, the message is shown and the
        // form stays open with its entries; only success closes with OK.
        try { Lire(true); _id = FacturationService.Enregistrer(_d); }
        catch (InvalidOperationException e) { Ui.Warn(e.Message); return; }
        DialogResult = DialogResult.OK;
        Close();
    }
}
