/*
 * Lists clients matching the search text, with a computed driving-licence status, a count of
 * scanned documents and a blacklist flag, and offers actions on the selected row. Add and Modifier
 * both go through Edit, which builds a form dialog whose Save callback validates and writes the
 * row. Every other action first calls Need to get the selected client id, does its work and then
 * calls LoadData again so the grid shows the change.
 */
using Microsoft.Data.Sqlite;

namespace MelreRia;

public class ClientsPage : PageBase
{
    public ClientsPage() : base("Clients", true)
    {
        // Passing null makes Edit start from an empty Client and run the INSERT branch.
        AddBtn("Ajouter", () => Edit(null), null, 140);
        AddBtn("Modifier", () => { if (Need(out var id)) Edit(id); }, null, 140);
        AddBtn("Liste noire", ToggleNoire, Color.DarkOrange, 140);
        AddBtn("Documents", Documents, Ui.Primary, 130);
        AddBtn("Historique", Historique, Ui.Slate, 140);
        AddBtn("Supprimer", Delete, Ui.Danger, 140);

        // permis expiré en rouge, bientôt expiré en orange, permis valide en vert
        Grid.CellFormatting += (s, e) =>
        {
            // Header cells and row headers have a negative index, so they are skipped before the
            // column lookup.
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (e.Value is not string val) return;
            if (Grid.Columns[e.ColumnIndex].HeaderText != "Validité permis") return;
            // Any value other than Valide or Expiré, including "Non renseigné", falls through to
            // orange.
            e.CellStyle.ForeColor = val == "Valide" ? Ui.Success
                : val == "Expiré" ? Ui.Danger : Color.DarkOrange;
            e.CellStyle.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        };
        LoadData();
    }

    private void Documents()
    {
        if (!Need(out var id)) return;
        using var f = new FrmClientDocs(id);
        f.ShowDialog(this);
        LoadData();
    }

    protected override void OnRowDoubleClick() { if (Need(out var id)) Edit(id); }

    public override void LoadData()
    {
        // Licence status uses today's local date: a null expiry gives "Non renseigné", a past date
        // gives "Expiré", a date within Settings.AlerteJours days gives "Expire bientôt", and
        // anything later gives "Valide". With AlerteJours = 30, an expiry ten days from today
        // gives "Expire bientôt", and one forty days away gives "Valide". The same @q pattern is
        // matched against the name, first name, phone and licence number.
        string sql = $@"SELECT Id, Nom, COALESCE(Prenom,'') AS ""Prénom"", COALESCE(Telephone,'') AS ""Téléphone"", NumPermis AS ""N° permis"",
                     {Db.D("PermisExpireLe")} AS ""Permis expire"", COALESCE(NIF,'') AS ""NIF"",
                     CASE WHEN PermisExpireLe IS NULL THEN 'Non renseigné'
                          WHEN date(PermisExpireLe) < date('now','localtime') THEN 'Expiré'
                          WHEN date(PermisExpireLe) <= date('now','localtime','+{Settings.AlerteJours} day') THEN 'Expire bientôt'
                          ELSE 'Valide' END AS ""Validité permis"",
                     (SELECT COUNT(*) FROM ClientDocument d WHERE d.ClientId = Client.Id) AS ""Scans"",
                     CASE ListeNoire WHEN 1 THEN 'Oui' ELSE 'Non' END AS ""Liste noire""
                     FROM Client WHERE Nom LIKE @q OR Prenom LIKE @q OR Telephone LIKE @q OR NumPermis LIKE @q ORDER BY Nom, Prenom";
        Ui.Bind(Grid, Db.Table(sql, new { q = Like }));
    }

    private void Edit(int? id)
    {
        // When the row is gone from the table, One gives back null and the edit is dropped without
        // a message.
        var c = id == null ? new Client() : Db.One<Client>("SELECT * FROM Client WHERE Id=@id", new { id });
        if (c == null) return;
        var fields = new List<Field>
        {
            new Field("nom", "Nom", FT.Text, c.Nom, true),
            new Field("prenom", "Prénom", FT.Text, c.Prenom),
            new Field("naiss", "Date de naissance", FT.NDate, c.DateNaissance),
            new Field("tel", "Téléphone", FT.Text, c.Telephone),
            new Field("adr", "Adresse", FT.Text, c.Adresse),
            new Field("permis", "N° de permis", FT.Text, c.NumPermis, true),
            new Field("pdel", "Permis délivré le", FT.NDate, c.PermisDelivreLe),
            new Field("pexp", "Permis expire le", FT.NDate, c.PermisExpireLe),
            new Field("piece", "N° pièce d'identité", FT.Text, c.NumPieceIdentite),
            new Field("nif", "NIF (si entreprise)", FT.Text, c.NIF),
            new Field("noire", "Liste noire", FT.Check, c.ListeNoire),
            new Field("notes", "Notes", FT.Memo, c.Notes)
        };
        using var ed = new EditDialog(id == null ? "Nouveau client" : "Modifier le client", fields, "Enregistrer") { Save = d =>
        {
            // The date order is checked only when both licence dates are filled in, and an equal
            // date counts as invalid. The exception stops the write before any SQL runs.
            if (d.NT("pdel") is DateTime dl && d.NT("pexp") is DateTime xp && xp.Date <= dl.Date)
                throw new InvalidOperationException("La date d'expiration du permis doit être postérieure à sa date de délivrance.");
            // The id from the outer method is captured, so the UPDATE's @id is the edited client,
            // and the checkbox is stored as 1 or 0.
            var p = new { id, nom = d.S("nom"), prenom = d.N("prenom"), naiss = Db.S(d.NT("naiss")),
                tel = d.N("tel"), adr = d.N("adr"), permis = d.S("permis"), pdel = Db.S(d.NT("pdel")),
                pexp = Db.S(d.NT("pexp")), piece = d.N("piece"), nif = d.N("nif"),
                noire = d.B("noire") ? 1 : 0, notes = d.N("notes") };
            if (id == null)
                Db.Exec(@"INSERT INTO Client (Nom, Prenom, DateNaissance, Telephone, Adresse, NumPermis, PermisDelivreLe, PermisExpireLe, NumPieceIdentite, NIF, ListeNoire, Notes)
                          VALUES (@nom, @prenom, @naiss, @tel, @adr, @permis, @pdel, @pexp, @piece, @nif, @noire, @notes)", p);
            else
                Db.Exec(@"UPDATE Client SET Nom=@nom, Prenom=@prenom, DateNaissance=@naiss, Telephone=@tel, Adresse=@adr, NumPermis=@permis,
                          PermisDelivreLe=@pdel, PermisExpireLe=@pexp, NumPieceIdentite=@piece, NIF=@nif, ListeNoire=@noire, Notes=@notes WHERE Id=@id", p);
        } };
        // The grid is only reloaded when the dialog closes with OK.
        if (ed.ShowDialog() != DialogResult.OK) return;
        LoadData();
        // scans du permis et de la pièce d'identité directement après la création
        if (id == null && Ui.Ask("Client ajouté.\nAjouter maintenant les scans du permis et de la pièce d'identité ?"))
        {
            // The new client's id is read back as the highest Id in Client.
            using var f = new FrmClientDocs(Db.Scalar<int>("SELECT MAX(Id) FROM Client"));
            f.ShowDialog(this);
            LoadData();
        }
    }

    private void ToggleNoire()
    {
        if (!Need(out var id)) return;
        // Computing 1 - ListeNoire flips the flag in a single statement: 0 becomes 1 and 1 becomes
        // 0.
        Db.Exec("UPDATE Client SET ListeNoire = 1 - ListeNoire WHERE Id=@id", new { id });
        LoadData();
    }

    private void Historique()
    {
        if (!Need(out var id)) return;
        // Shows the selected client's contracts, newest id first, each paired with its vehicle
        // registration through the join.
        var dt = Db.Table($@"SELECT ct.Numero AS ""N°"", {Db.D("ct.DateDepart")} AS ""Départ"", {Db.D("ct.DateRetourPrevue")} AS ""Retour prévu"",
                            v.Immatriculation AS ""Véhicule"", ct.Statut AS ""Statut"" FROM Contrat ct JOIN Vehicule v ON v.Id = ct.VehiculeId
                            WHERE ct.ClientId=@id ORDER BY ct.Id DESC", new { id });
        using var f = new Form { Text = "Historique du client", Size = new Size(760, 420), StartPosition = FormStartPosition.CenterScreen, ShowInTaskbar = false };
        var g = Ui.Grid(); f.Controls.Add(g); g.DataSource = dt; f.ShowDialog();
    }

    private void Delete()
    {
        if (!Need(out var id) || !Ui.Ask("Supprimer ce client ?")) return;
        // LoadData runs only when the DELETE succeeds.
        try { Db.Exec("DELETE FROM Client WHERE Id=@id", new { id }); LoadData(); }
        catch (SqliteException) { Ui.Warn("Suppression impossible : ce client a des contrats ou réservations.\nUtilisez plutôt la liste noire."); }
    }
}
