/*
 * Lays out a list page: a header with the title, a button bar and a grid the subclass fills in
 * LoadData. With search on, the header also holds a result count, a search box and a CSV export.
 * LoadData runs on each keystroke in the search box, on F5 and once the grid handle exists.
 * Subclasses build their query from the search text through Like.
 */
using Guna.UI2.WinForms;

namespace MelreRia;

/// <summary>Base des pages de la fenêtre principale : titre, barre de boutons, grille ;
/// avec recherche : zone « Rechercher… », « Exporter CSV » et nombre d'éléments en haut à droite.</summary>
public abstract class PageBase : UserControl
{
    protected readonly DataGridView Grid = Ui.Grid();
    protected readonly FlowLayoutPanel Bar = new() { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                                                       Padding = new Padding(0, 8, 0, 0) };   // grandit avec ses lignes
    readonly string _title;
    readonly Guna2TextBox? _search;
    readonly Label _count = new() { AutoSize = true, ForeColor = Ui.Muted, Margin = new Padding(12, 12, 4, 0) };

    protected PageBase(string title, bool search)
    {
        _title = title;
        Dock = DockStyle.Fill; BackColor = Ui.Bg; Font = Ui.F; Padding = new Padding(20, 12, 20, 16);
        var head = new Panel { Dock = DockStyle.Top, Height = 50 };
        var lbl = new Label { Text = title, Dock = DockStyle.Fill, TextAlign = Lang.RTL ? ContentAlignment.MiddleRight : ContentAlignment.MiddleLeft,
                              Font = new Font("Segoe UI", 16f, FontStyle.Bold), ForeColor = Ui.Slate };
        head.Controls.Add(lbl);
        if (search)
        {
            var right = new FlowLayoutPanel { Dock = Lang.RTL ? DockStyle.Left : DockStyle.Right, AutoSize = true, WrapContents = false,
                                              FlowDirection = Lang.RTL ? FlowDirection.RightToLeft : FlowDirection.LeftToRight };
            _search = new Guna2TextBox { PlaceholderText = "Rechercher…", Width = 240, Height = 34, BorderRadius = 6, Margin = new Padding(0, 6, 8, 0) };
            _search.TextChanged += (_, _) => LoadData();
            // The export file name is derived from the page title through VehiculeImages.Slug.
            var export = Ui.Btn("Exporter CSV", () => Ui.ExportCsv(Grid, VehiculeImages.Slug(_title) + ".csv"), Ui.Slate, 120);
            export.Margin = new Padding(0, 5, 0, 0);
            right.Controls.AddRange(new Control[] { _count, _search, export });
            head.Controls.Add(right);
            // The count is refreshed after each rebinding of the grid, and only when search is on;
            // otherwise the count label is never added to the page.
            Grid.DataBindingComplete += (_, _) => Compter();
        }
        Grid.BindingContext = BindingContext;   // colonnes créées dès la liaison (Ui.Bind / Ui.Fmt)
        // Mono recrée les colonnes (Id visible, formats perdus) à la création de la grille : on recharge alors la liste.
        Grid.HandleCreated += (_, _) => Grid.BeginInvoke(new Action(LoadData));
        // Double-clicks on the header row (RowIndex -1) are ignored.
        Grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) OnRowDoubleClick(); };
        // The grid is added first and the header last. Docked controls are laid out from the end
        // of the collection, so the header takes the top, the bar sits under it and the grid fills
        // the rest.
        Controls.Add(Grid); Controls.Add(Bar); Controls.Add(head);
    }

    /// <summary>Texte recherché sous forme de motif SQL LIKE.</summary>
    protected string Like => "%" + (_search?.Text.Trim() ?? "") + "%";

    public abstract void LoadData();

    protected virtual void OnRowDoubleClick() { }

    protected Guna2Button AddBtn(string text, Action action, Color? color = null, int width = 140)
    {
        var b = Ui.Btn(text, action, color, width);
        Bar.Controls.Add(b);
        return b;
    }

    protected Label AddLabel(string text)
    {
        var l = new Label { Text = text, AutoSize = true, ForeColor = Ui.Muted, Margin = new Padding(4, 10, 8, 0) };
        Bar.Controls.Add(l);
        return l;
    }

    /// <summary>Id de la ligne sélectionnée ; sinon avertit l'utilisateur.</summary>
    protected bool Need(out int id)
    {
        // With no selection, id is set to 0 and a warning is shown. Callers are expected to stop
        // when this returns false.
        var sel = Ui.SelId(Grid);
        id = sel ?? 0;
        if (sel != null) return true;
        Ui.Warn("Sélectionnez d'abord une ligne dans la liste.");
        return false;
    }

    void Compter()
    {
        // Example: 3 rows show "3 éléments". 0 rows with the search text "abc" show the no-result
        // message quoting abc. 0 rows with an empty search show the empty-list message.
        int n = Grid.Rows.Count;
        string q = _search?.Text.Trim() ?? "";
        _count.Text = Lang.T(n > 1 ? $"{n} éléments" : n == 1 ? $"{n} élément"
                          : q.Length > 0 ? $"Aucun résultat pour « {q} »" : "Aucun élément à afficher");
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // F5 reloads the list, and Ctrl+F focuses the search box when there is one. Handled keys
        // return true so they go no further.
        if (keyData == Keys.F5) { LoadData(); return true; }
        if (keyData == (Keys.Control | Keys.F) && _search != null) { _search.Focus(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
