/*
 * Lists reservations matching the search text, and lets the user create one, turn a confirmed one
 * into a contract, send a reminder or cancel it. Creation opens an edit dialog whose vehicle list
 * is rebuilt from the availability service whenever the dates change. On save, the code checks
 * availability and the client's documents again before inserting the row as Confirmee. Each action
 * that changes data reloads the list when it succeeds.
 */
namespace MelreRia;

public class ReservationsPage : PageBase
{
    public ReservationsPage() : base("Réservations", true)
    {
        AddBtn("Nouvelle", Nouvelle, null, 140);
        AddBtn("→ Contrat", Convertir, Ui.Success, 140);
        AddBtn("Rappel client", () => {
            if (!Need(out var id)) return;
            var item = MessageService.ForReservation(id);
            // A null reminder item is treated as the reservation not being confirmed.
            if (item == null) { Ui.Warn("Un rappel n'est possible que pour une réservation confirmée."); return; }
            RappelDialog.Ouvrir(item);
        }, Ui.Slate, 140);
        AddBtn("Annuler", Annuler, Ui.Danger, 140);
        LoadData();
    }

    public override void LoadData()
    {
        // The single @q pattern is matched against the client's name, the plate and the make,
        // newest start first.
        var sql = $@"SELECT r.Id, cl.Nom || ' ' || COALESCE(cl.Prenom,'') AS ""Client"",
                     v.Marque || ' ' || v.Modele || ' - ' || v.Immatriculation AS ""Véhicule"",
                     {Db.DT("r.DateDebut")} AS ""Début"", {Db.DT("r.DateFin")} AS ""Fin"", r.Statut AS ""Statut"", r.Acompte AS ""Acompte""
                     FROM Reservation r JOIN Client cl ON cl.Id = r.ClientId JOIN Vehicule v ON v.Id = r.VehiculeId
                     WHERE cl.Nom LIKE @q OR v.Immatriculation LIKE @q OR v.Marque LIKE @q ORDER BY r.DateDebut DESC";
        Ui.Bind(Grid, Db.Table(sql, new { q = Like }));
        Ui.Fmt(Grid, "N0", "Acompte");
    }

    private void Nouvelle()
    {
        // Only clients with ListeNoire = 0 are offered.
        var clients = Db.Q<Client>("SELECT * FROM Client WHERE ListeNoire=0 ORDER BY Nom, Prenom");
        if (clients.Count == 0) { Ui.Warn("Ajoutez d'abord un client."); return; }
        // The default slot is tomorrow at 09:00, for one day.
        var t0 = DateTime.Today.AddDays(1).AddHours(9);
        var fields = new List<Field>
        {
            new Field("client", "Client", FT.Combo, null, true).With(clients.Select(c => new Item { Key = c.Id, Text = c.LibelleChoix })),
            new("debut", "Début", FT.DateTime, t0),
            new("fin", "Fin", FT.DateTime, t0.AddDays(1)),
            new("veh", "Véhicule", FT.Combo, null, true),
            new("acompte", "Acompte (DA)", FT.Dec, 0m),
            new("info", "", FT.Info, "")
        };
        using var dlg = new EditDialog("Nouvelle réservation", fields, "Enregistrer");
        var dispo = new List<Vehicule>();
        // The last dates seen are remembered so the availability query runs only when a date
        // really changes, not on every other edit such as picking a vehicle or typing the deposit.
        var lastD = new DateTime(); var lastF = new DateTime();
        dlg.Changed = d =>
        {
            var v = d.Values(); var debut = v.T("debut"); var fin = v.T("fin");
            if (debut != lastD || fin != lastF)
            {
                lastD = debut; lastF = fin;
                // An end that is not after the start gives an empty vehicle list instead of a
                // query.
                dispo = fin > debut ? DisponibiliteService.Disponibles(debut, fin) : new List<Vehicule>();
                d.SetItems("veh", dispo.Select(x => new Item { Key = x.Id, Text = x.Libelle + " - " + x.TarifJour.ToString("N0") + " DA/j" }));
                // Values are read again because replacing the vehicle items can change the current
                // selection.
                v = d.Values();
            }
            var vid = v.K("veh"); var sel = vid.HasValue ? dispo.FirstOrDefault(x => x.Id == vid.Value) : null;
            // The preview price uses the selected vehicle's daily rate, with the two extra amounts
            // at zero.
            d.SetInfo("info", sel == null ? "Aucun véhicule disponible sur cette période." : Ui.Resume(TarifService.Calculer(debut, fin, sel.TarifJour, 0, 0), sel.TarifJour));
        };
        dlg.Save = d =>
        {
            // With no vehicle selected, which includes the case where none is available, saving
            // throws with the same message the info line shows.
            var vehId = d.K("veh") ?? throw new InvalidOperationException("Aucun véhicule disponible sur cette période.");
            var debut = d.T("debut"); var fin = d.T("fin");
            if (fin <= debut) throw new InvalidOperationException("La fin doit être postérieure au début.");
            // The dialog's list may have been computed a while ago, so the chosen vehicle is
            // checked again just before the insert.
            if (!DisponibiliteService.EstDisponible(vehId, debut, fin)) throw new InvalidOperationException("Véhicule indisponible sur cette période.");
            // The client checks are run against the reservation's end date.
            ClientDocService.VerifierLocation(Db.One<Client>("SELECT * FROM Client WHERE Id=@id", new { id = d.K("client") }), fin);
            Db.Exec("INSERT INTO Reservation (ClientId, VehiculeId, DateDebut, DateFin, Statut, Acompte) VALUES (@c, @v, @a, @b, 'Confirmee', @ac)",
                new { c = d.K("client"), v = vehId, a = Db.S(debut)!, b = Db.S(fin)!, ac = d.M("acompte") });
        };
        if (dlg.ShowDialog() == DialogResult.OK) LoadData();
    }

    private void Convertir()
    {
        if (!Need(out var id)) return;
        var statut = Db.Scalar<string>("SELECT Statut FROM Reservation WHERE Id=@id", new { id });
        // An unknown id gives a null status, which also fails this check.
        if (statut != "Confirmee") { Ui.Warn("Seule une réservation confirmée peut être convertie en contrat."); return; }
        if (ContratUi.Nouveau(reservationId: id)) LoadData();
    }

    private void Annuler()
    {
        if (!Need(out var id)) return;
        if (!Ui.Ask("Annuler cette réservation ? (Pensez à rembourser l'acompte éventuel.)")) return;
        // Only a reservation still Confirmee is changed. Any other status leaves the row as it is,
        // with no message, and the list is reloaded either way.
        Db.Exec("UPDATE Reservation SET Statut='Annulee' WHERE Id=@id AND Statut='Confirmee'", new { id });
        LoadData();
    }
}
