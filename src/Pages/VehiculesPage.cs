/*
 * Shows the fleet as a scrolling flow of clickable vehicle cards instead of the base page's grid,
 * filtered by the search text and a status list. Buttons add, edit or delete a vehicle and set its
 * photo or its brand logo. Each LoadData rebuilds every card from a fresh query and keeps the
 * hidden grid bound to the same list, so the CSV export matches what is shown. The selected id
 * lives in _sel: a click on a card sets it and moves the highlight, the action buttons read it
 * through Sel, and a reload clears it when that vehicle is no longer listed.
 */
namespace MelreRia;

public class VehiculesPage : PageBase
{
    private readonly DoubleBufferedFlow _flow = new()
    {
        Dock = DockStyle.Fill, AutoScroll = true, BackColor = Ui.Bg,
        Padding = new Padding(2, 8, 0, 0)
    };
    private readonly ComboBox _filtre = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList, Width = 140,
        Margin = new Padding(0, 6, 14, 0)
    };
    private Label _compte;
    /// <summary>
    /// Id of the highlighted card, or null when nothing is selected.
    /// </summary>
    private int? _sel;

    public VehiculesPage() : base("Véhicules", true)
    {
        Grid.Visible = false;
        Controls.Add(_flow);
        // Moving the fill-docked flow to the front makes it docked last, so it takes the space
        // left by the toolbar rather than lying under it.
        _flow.BringToFront();
        AddLabel("Statut");
        // These are display labels; "Loué" is mapped to the stored value in LoadData.
        _filtre.Items.AddRange(new object[] { "Tous", "Disponible", "Loué", "Maintenance", "Hors service" });
        _filtre.SelectedIndex = 0;
        _filtre.SelectedIndexChanged += (_, _) => LoadData();
        Bar.Controls.Add(_filtre);
        AddBtn("Ajouter", () => Edit(), null, 100);
        AddBtn("Modifier", () => { if (Sel(out var id)) Edit(id); }, null, 100);
        AddBtn("Photo", ChoisirPhoto, Ui.Slate, 90);
        AddBtn("Logo marque", ChoisirLogo, Ui.Slate, 130);
        AddBtn("Supprimer", Delete, Ui.Danger, 110);
        _compte = AddLabel("");
        _compte.ForeColor = Color.Gray;
        // The toolbar wraps and grows in height, so the buttons stay reachable when the window is
        // narrow.
        Bar.AutoSize = true;
        Bar.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Bar.WrapContents = true;
        LoadData();
    }

    private bool Sel(out int id)
    {
        // id is 0 when nothing is selected, so callers must test the return value before using it.
        id = _sel ?? 0;
        if (!_sel.HasValue) Ui.Warn("Cliquez d'abord sur la carte d'un véhicule.");
        return _sel.HasValue;
    }

    private void Select(int id)
    {
        _sel = id;
        // Afterwards only the card matching id is highlighted.
        foreach (var card in _flow.Controls.OfType<VehiculeCard>())
            card.Selected = card.VehiculeId == id;
    }

    public override void LoadData()
    {
        var statut = _filtre.SelectedItem as string ?? "Tous";
        // The stored status has no accent, so the label is translated before filtering.
        if (statut == "Loué") statut = "Loue";
        // RetourPrevu is the earliest planned return among the vehicle's EnCours contracts, and
        // NULL when there is none. "@s = 'Tous'" turns the status filter off.
        var vehicules = Db.Q<VehiculeCarte>(
            @"SELECT v.*,
                (SELECT MIN(ct.DateRetourPrevue) FROM Contrat ct WHERE ct.VehiculeId = v.Id AND ct.Statut = 'EnCours') AS RetourPrevu
                FROM Vehicule v
                WHERE (v.Immatriculation LIKE @q OR v.Marque LIKE @q OR v.Modele LIKE @q) AND (@s = 'Tous' OR v.Statut = @s)
                ORDER BY v.Marque, v.Modele", new { q = Like, s = statut });

        Grid.DataSource = vehicules;   // « Exporter CSV » : la liste affichée
        _flow.SuspendLayout();
        // The old cards are disposed before clearing, because Clear alone removes controls without
        // releasing them. The ToList copy is needed because disposing a control removes it from
        // the collection being enumerated.
        foreach (var c in _flow.Controls.Cast<Control>().ToList()) c.Dispose();
        _flow.Controls.Clear();

        // The selection is dropped when its vehicle is no longer shown, so the buttons cannot act
        // on a hidden vehicle.
        if (!vehicules.Any(r => r.Id == _sel)) _sel = null;

        foreach (var v in vehicules)
        {
            var card = new VehiculeCard(v) { Selected = v.Id == _sel };
            // Each handler captures the v of its own iteration, so every card selects its own
            // vehicle.
            card.Click += (_, _) => Select(v.Id);
            card.DoubleClick += (_, _) => { Select(v.Id); Edit(v.Id); };
            _flow.Controls.Add(card);
        }

        // The placeholder replaces the cards when the filter matches nothing.
        if (vehicules.Count == 0)
            _flow.Controls.Add(new Label
            {
                Text = "Aucun véhicule à afficher.", AutoSize = true,
                ForeColor = Color.Gray, Margin = new Padding(8, 12, 0, 0)
            });

        // Layout was suspended so the whole batch of cards is arranged once, not after each
        // addition.
        _flow.ResumeLayout();
        _compte.Text = $"{vehicules.Count} véhicule(s)";
    }

    private void ChoisirPhoto()
    {
        if (!Sel(out var id)) return;
        using var dlg = new OpenFileDialog
        {
            Title = "Photo du véhicule",
            Filter = "Images (*.jpg;*.jpeg;*.png;*.bmp)|*.jpg;*.jpeg;*.png;*.bmp"
        };
        if (dlg.ShowDialog() != DialogResult.OK) return;
        // The photo is written to the vehicle's own path, and the reload redraws the cards. Only
        // the listed exception types become a warning, and any other exception propagates.
        try { VehiculeImages.Importer(dlg.FileName, VehiculeImages.CheminPhoto(id), 900, false); LoadData(); }
        catch (Exception ex) when (ex is ArgumentException or IOException or OutOfMemoryException or UnauthorizedAccessException)
        { Ui.Warn("Image illisible ou inaccessible : " + ex.Message); }
    }

    private void ChoisirLogo()
    {
        if (!Sel(out var id)) return;
        // The logo path is derived from the make alone, so one file serves every vehicle of that
        // make.
        var marque = Db.Scalar<string>("SELECT Marque FROM Vehicule WHERE Id=@id", new { id });
        using var dlg = new OpenFileDialog
        {
            Title = $"Remplacer le logo de « {marque} » (tous ses véhicules)",
            Filter = "Images (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp"
        };
        if (dlg.ShowDialog() != DialogResult.OK) return;
        // 200 and png: true are passed for logos, where photos use 900 and false.
        try { VehiculeImages.Importer(dlg.FileName, VehiculeImages.CheminLogo(marque), 200, png: true); LoadData(); }
        catch (Exception ex) when (ex is ArgumentException or IOException or OutOfMemoryException or UnauthorizedAccessException)
        { Ui.Warn("Image illisible ou inaccessible : " + ex.Message); }
    }

    private void Edit(int? id = null)
    {
        // A new vehicle starts as Disponible. An id that no longer exists gives null, and the
        // method then does nothing.
        var v = id == null
            ? new Vehicule { Statut = "Disponible" }
            : Db.One<Vehicule>("SELECT * FROM Vehicule WHERE Id=@id", new { id });
        if (v == null) return;
        var fields = new List<Field>
        {
            new("imm", "Immatriculation", FT.Text, v.Immatriculation, true),
            new Field("marque", "Marque", FT.Text, v.Marque, true).Suggest(Marques.Liste), new("modele", "Modèle", FT.Text, v.Modele, true),
            new("annee", "Année", FT.Int, v.Annee ?? DateTime.Today.Year), new("couleur", "Couleur", FT.Text, v.Couleur),
            new Field("carb", "Carburant", FT.Combo, v.Carburant ?? "Essence").Opts("Essence", "Diesel", "GPL"),
            new Field("boite", "Boîte", FT.Combo, v.Boite ?? "Manuelle").Opts("Manuelle", "Automatique"),
            new("km", "Kilométrage", FT.Int, v.Kilometrage),
            new("tarif", "Tarif / jour (DA HT)", FT.Dec, v.TarifJour, true),
            new("caution", "Caution (DA)", FT.Dec, v.Caution),
            new Field("statut", "Statut", FT.Combo, v.Statut ?? "Disponible").Opts("Disponible", "Loue", "Maintenance", "Hors service"),
            new("ass", "Assurance expire le", FT.NDate, v.AssuranceExpireLe),
            new("ct", "Contrôle technique expire le", FT.NDate, v.ControleTechniqueExpireLe),
            new("vig", "Vignette expire le", FT.NDate, v.VignetteExpireLe)
        };
        using var dlg = new EditDialog(id == null ? "Nouveau véhicule" : "Modifier le véhicule", fields, "Enregistrer");
        dlg.Save = d =>
        {
            // The same parameter object serves both statements. id is null for an insert, where
            // the INSERT does not use it.
            var p = new { id, imm = d.S("imm"), marque = d.S("marque"), modele = d.S("modele"), annee = d.I("annee"), couleur = d.N("couleur"), carb = d.S("carb"), boite = d.S("boite"), km = d.I("km"), tarif = d.M("tarif"), caution = d.M("caution"), statut = d.S("statut"),
                ass = Db.S(d.NT("ass")), ct = Db.S(d.NT("ct")), vig = Db.S(d.NT("vig")) };
            if (id == null)
                Db.Exec(@"INSERT INTO Vehicule (Immatriculation, Marque, Modele, Annee, Couleur, Carburant, Boite, Kilometrage, TarifJour, Caution, Statut,
                          AssuranceExpireLe, ControleTechniqueExpireLe, VignetteExpireLe)
                          VALUES (@imm, @marque, @modele, @annee, @couleur, @carb, @boite, @km, @tarif, @caution, @statut, @ass, @ct, @vig)", p);
            else
                Db.Exec(@"UPDATE Vehicule SET Immatriculation=@imm, Marque=@marque, Modele=@modele, Annee=@annee, Couleur=@couleur, Carburant=@carb,
                          Boite=@boite, Kilometrage=@km, TarifJour=@tarif, Caution=@caution, Statut=@statut,
                          AssuranceExpireLe=@ass, ControleTechniqueExpireLe=@ct, VignetteExpireLe=@vig WHERE Id=@id", p);
        };
        // BeginInvoke defers the reload until the current event has finished and the dialog has
        // been disposed.
        if (dlg.ShowDialog() == DialogResult.OK) BeginInvoke(LoadData);
    }

    private void Delete()
    {
        if (!Sel(out var id) || !Ui.Ask("Supprimer ce véhicule ?")) return;
        try
        {
            Db.Exec("DELETE FROM Vehicule WHERE Id=@id", new { id });
            // The photo is removed only after the row is gone. An IOException there is ignored,
            // and File.Delete does not fail on a missing file.
            try { File.Delete(VehiculeImages.CheminPhoto(id)); } catch (IOException) { }
            _sel = null;
            LoadData();
        }
        catch (Microsoft.Data.Sqlite.SqliteException)
        { Ui.Warn("Suppression impossible : ce véhicule est lié à des contrats ou réservations.\nPassez-le plutôt en « Hors service »."); }
    }
}
