/*
 * Runs each step of a contract through an EditDialog. Each method loads the contract and builds a
 * field list, then hands the dialog Changed and Save callbacks. Save writes through the services,
 * and an OK result tells the caller something was stored. Nouveau and Modifier share the Champs
 * fields and the Suivi callback, which keeps the dates, the free vehicles and the price summary in
 * step. After a successful dialog, the methods offer follow-ups: check-in sheet, printing, payment
 * or invoice.
 */
namespace MelreRia;

/// <summary>Dialogues du cycle d'un contrat : création (ou conversion d'une réservation), modification,
/// retour, encaissement, frais en plus, facture. Chaque bool : quelque chose a été enregistré.</summary>
public static class ContratUi
{
    static readonly string[] Carburants = { "Vide", "1/4", "1/2", "3/4", "Plein" };
    static readonly string[] Modes = { "Especes", "Cheque", "Virement", "CIB" };
    /// <summary>
    /// Each quick duration maps a start date to an end date. One month uses AddMonths, so 31
    /// January plus one month gives the last day of February.
    /// </summary>
    static readonly (string Texte, Func<DateTime, DateTime> Plus)[] Durees =
    {
        ("1 jour", d => d.AddDays(1)), ("2 jours", d => d.AddDays(2)), ("3 jours", d => d.AddDays(3)),
        ("1 semaine", d => d.AddDays(7)), ("2 semaines", d => d.AddDays(14)), ("1 mois", d => d.AddMonths(1)),
    };
    /// <summary>
    /// The empty first entry is the resting choice of the quick-duration combo; Suivi resets the
    /// combo to it after applying a duration.
    /// </summary>
    static readonly Item[] DureeChoix = new[] { "" }.Concat(Durees.Select(x => x.Texte)).Select(s => new Item { Key = s, Text = s }).ToArray();

    static Contrat? Charger(int id) => Db.One<Contrat>("SELECT * FROM Contrat WHERE Id=@id", new { id });
    static IEnumerable<Item> Choix(IEnumerable<Client> cs) => cs.Select(c => new Item { Key = c.Id, Text = c.LibelleChoix });
    /// <summary>
    /// The vehicle label ends with the daily rate formatted as N0: no decimals, with the current
    /// culture's group separator.
    /// </summary>
    static IEnumerable<Item> Choix(IEnumerable<Vehicule> vs) => vs.Select(v => new Item { Key = v.Id, Text = v.Libelle + " - " + v.TarifJour.ToString("N0") + " DA/j" });

    /// <summary>Champs communs d'un contrat en cours (création et modification).</summary>
    static List<Field> Champs(Contrat c, List<Client> clients, bool creation, bool cautionVerrouillee) => new()
    {
        new Field("client", "Client", FT.Combo, c.ClientId, true) { SectionTitle = "Période et véhicule" }.With(Choix(clients)),
        new Field("cond2", "Conducteur 2", FT.Combo, c.ConducteurSecondaireId ?? 0)
            .With(new[] { new Item { Key = 0, Text = "(aucun)" } }.Concat(Choix(clients))),
        new("debut", "Départ", FT.DateTime, c.DateDepart) { IsHalf = true },
        new Field("duree", "Durée rapide", FT.Combo, "") { IsHalf = true }.With(DureeChoix),
        new("fin", "Retour prévu", FT.DateTime, c.DateRetourPrevue) { IsHalf = true },
        new("km", "Km au départ", FT.Int, c.KmDepart) { IsHalf = true },
        new("veh", "Véhicule", FT.Combo, c.VehiculeId, true),
        new("tarif", "Tarif / jour (HT)", FT.Dec, c.TarifJour) { IsHalf = true, SectionTitle = creation ? "Tarification et paiement" : "Tarification" },
        new("remise", "Remise (DA HT)", FT.Dec, c.Remise) { IsHalf = true },
        new("frais", "Frais suppl. (HT)", FT.Dec, c.FraisSupplementaires) { IsHalf = true },
        cautionVerrouillee ? new("caution", "Caution (verrouillée)", FT.Info, c.Caution.ToString("N0") + " DA") { IsHalf = true }
                           : new("caution", "Caution (DA)", FT.Dec, c.Caution) { IsHalf = true },
        new Field("carb", "Carburant au départ", FT.Combo, c.CarburantDepart ?? "Plein") { IsHalf = true, SectionTitle = "État du véhicule" }.Opts(Carburants),
        new("etat", "État au départ", FT.Memo, c.EtatDepart),
        new("resume", "", FT.Info, ""),
    };

    /// <summary>Met à jour la durée, les véhicules libres, les valeurs du véhicule choisi et le résumé.</summary>
    static Action<EditDialog> Suivi(int vehicule, int? reservationId, int? contratId, bool caution)
    {
        // dispo, lastD, lastF and lastV are captured by the returned closure and persist across
        // every Changed call of one dialog. The availability query therefore runs only when the
        // dates change, and vehicle defaults are applied only when the selected vehicle changes.
        var dispo = new List<Vehicule>();
        DateTime lastD = default, lastF = default; int? lastV = null;
        return d =>
        {
            var v = d.Values();
            var debut = v.T("debut"); var fin = v.T("fin");
            // When no duration matches, FirstOrDefault returns a default tuple whose Plus is null,
            // so the empty entry applies nothing. A picked duration sets the return date from the
            // departure, then the combo goes back to its empty entry, so later calls leave the
            // return date alone.
            if (Durees.FirstOrDefault(x => x.Texte == v.S("duree")).Plus is { } plus)
            { fin = plus(debut); d.SetItems("duree", DureeChoix, ""); d.SetDate("fin", fin); }
            if (debut != lastD || fin != lastF)
            {
                // lastD is still default only on the first call. That is the only time the given
                // vehicle is preselected; later date changes pass null instead.
                bool premier = lastD == default;
                lastD = debut; lastF = fin;
                // A period where the return is not after the departure gives an empty list without
                // querying availability.
                dispo = fin > debut ? DisponibiliteService.Disponibles(debut, fin, reservationId, contratId) : new List<Vehicule>();
                d.SetItems("veh", Choix(dispo), premier ? vehicule : null);
            }
            // Values are read again because SetItems may have changed the vehicle selection.
            v = d.Values();
            var sel = dispo.FirstOrDefault(x => x.Id == v.K("veh"));
            if (sel != null && sel.Id != lastV)
            {
                // When editing, the first vehicle seen is the contract's own, so its stored km,
                // rate and deposit are kept. On creation, or after any later change of vehicle,
                // they are replaced by the vehicle's values; the deposit only when caution is
                // true.
                if (lastV != null || contratId == null)
                {
                    d.SetNum("km", sel.Kilometrage); d.SetNum("tarif", sel.TarifJour);
                    if (caution) d.SetNum("caution", sel.Caution);
                }
                lastV = sel.Id; v = d.Values();
            }
            // The summary prices the period with the rate, discount and fees currently in the
            // form, including any the user typed after the defaults were applied.
            d.SetInfo("resume", sel == null ? "Aucun véhicule disponible sur cette période."
                : Ui.Resume(TarifService.Calculer(debut, fin, v.M("tarif"), v.M("remise"), v.M("frais")), v.M("tarif")));
        };
    }

    static void Remplir(Contrat c, Dictionary<string, object?> d)
    {
        // client is a required combo, so its value is expected to be non-null. A second driver of
        // 0, the "(aucun)" entry, is stored as null.
        c.ClientId = d.K("client")!.Value; c.ConducteurSecondaireId = d.K("cond2") is int k && k > 0 ? k : null;
        // An empty vehicle combo, which happens when nothing is free on the period, throws here
        // and the save does not go through.
        c.VehiculeId = d.K("veh") ?? throw new InvalidOperationException("Aucun véhicule disponible sur cette période.");
        c.DateDepart = d.T("debut"); c.DateRetourPrevue = d.T("fin"); c.KmDepart = d.I("km");
        c.TarifJour = d.M("tarif"); c.Remise = d.M("remise"); c.FraisSupplementaires = d.M("frais");
        c.CarburantDepart = d.S("carb"); c.EtatDepart = d.N("etat");
    }

    public static bool Nouveau(int? reservationId = null, int? vehicule = null, DateTime? depart = null)
    {
        // Blacklisted clients are excluded. With none left, a warning is shown and no dialog
        // opens.
        var clients = Db.Q<Client>("SELECT * FROM Client WHERE ListeNoire=0 ORDER BY Nom, Prenom");
        if (clients.Count == 0) { Ui.Warn("Ajoutez d'abord un client (menu Clients)."); return false; }
        var res = reservationId == null ? null : Db.One<Reservation>("SELECT * FROM Reservation WHERE Id=@reservationId", new { reservationId });
        var now = DateTime.Now;
        // The start comes from the reservation, else the given departure, else now with seconds
        // and milliseconds dropped.
        var t0 = res?.DateDebut ?? depart ?? new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);
        // The default client is the reservation's, or else the first by name. A vehicle of 0 means
        // none is preselected. The return defaults to one day after the start.
        var c = new Contrat { ClientId = res?.ClientId ?? clients[0].Id, VehiculeId = res?.VehiculeId ?? vehicule ?? 0,
                              DateDepart = t0, DateRetourPrevue = res?.DateFin ?? t0.AddDays(1), CarburantDepart = "Plein", ReservationId = reservationId };
        var fields = Champs(c, clients, true, false);
        // Both insert positions are found by key, so they stay correct even though the first
        // insertion shifts later indexes. Deposit and payment mode land just before the caution
        // field, and the cashed-deposit box just before the fuel field.
        fields.InsertRange(fields.FindIndex(f => f.Key == "caution"), new Field[]
        {
            new("acompte", "Acompte (DA)", FT.Dec, res?.Acompte ?? 0m) { IsHalf = true },
            new Field("mode", "Paiement par", FT.Combo, "Especes") { IsHalf = true }.Opts(Modes),
        });
        fields.Insert(fields.FindIndex(f => f.Key == "carb"), new("cautionOk", "Caution encaissée", FT.Check, true) { IsHalf = true });
        // id is set inside Save and read after the dialog closes, for the check-in sheet and
        // printing.
        int id = 0;
        using var dlg = new EditDialog("Nouveau contrat de location", fields, "Créer le contrat")
        {
            Changed = Suivi(c.VehiculeId, reservationId, null, true),
            Save = d =>
            {
                // The deposit is set here rather than in Remplir because Modifier must be able to
                // leave a locked deposit unchanged.
                Remplir(c, d); c.Caution = d.M("caution");
                id = ContratService.Creer(c, d.M("acompte"), d.S("mode"), d.B("cautionOk"));
            }
        };
        if (dlg.ShowDialog() != DialogResult.OK) return false;
        if (Ui.Ask("Contrat créé. Consigner l'état des lieux de départ (dommages existants, équipements) ?")) EtatLieuxForm.Ouvrir(id);
        if (Ui.Ask("Imprimer le contrat maintenant ?")) Impression.Contrat(id);
        return true;
    }

    public static bool Modifier(int id)
    {
        var o = Charger(id);
        if (o == null) return false;
        if (o.Statut == "Annule") { Ui.Warn("Un contrat annulé ne peut pas être modifié."); return false; }
        EditDialog dlg;
        if (o.Statut == "EnCours")
        {
            // Once any part of the deposit has been cashed, the deposit becomes read-only info and
            // Suivi no longer overwrites it.
            bool verrou = CautionService.Etat(id).Encaissee > 0;
            // The contract's own client stays in the list even if blacklisted since, so the combo
            // can still show the current value.
            var clients = Db.Q<Client>("SELECT * FROM Client WHERE ListeNoire=0 OR Id=@ClientId ORDER BY Nom, Prenom", new { o.ClientId });
            dlg = new EditDialog("Modifier le contrat " + o.Numero, Champs(o, clients, false, verrou), "Enregistrer")
            {
                Changed = Suivi(o.VehiculeId, null, id, !verrou),
                Save = d => { Remplir(o, d); if (!verrou) o.Caution = d.M("caution"); ContratService.Modifier(o); }
            };
        }
        else
        {
            // Contracts that are neither cancelled nor ongoing get only the return-side fields and
            // amounts. Km at return falls back to the departure km.
            var fields = new List<Field>
            {
                new("remise", "Remise (DA HT)", FT.Dec, o.Remise),
                new("frais", "Frais (retard incl.)", FT.Dec, o.FraisSupplementaires),
                new("km", "Km au retour", FT.Int, o.KmRetour ?? o.KmDepart),
                new Field("carb", "Carburant au retour", FT.Combo, o.CarburantRetour ?? "Plein").Opts(Carburants),
                new("etat", "État au retour", FT.Memo, o.EtatRetour),
            };
            dlg = new EditDialog("Modifier le contrat clôturé " + o.Numero, fields, "Enregistrer")
            {
                Save = d =>
                {
                    o.Remise = d.M("remise"); o.FraisSupplementaires = d.M("frais"); o.KmRetour = d.I("km");
                    o.CarburantRetour = d.S("carb"); o.EtatRetour = d.N("etat");
                    ContratService.Modifier(o);
                }
            };
        }
        // using disposes whichever of the two dialogs was built.
        using (dlg) if (dlg.ShowDialog() != DialogResult.OK) return false;
        if (Ui.Ask("Contrat modifié. Imprimer la version à jour ?")) Impression.Contrat(id);
        return true;
    }

    public static bool Retour(int id)
    {
        var ct = Charger(id);
        if (ct == null) return false;
        if (ct.Statut != "EnCours") { Ui.Warn("Ce contrat est déjà clôturé."); return false; }
        var now = DateTime.Now;
        // paye is read once before the dialog and used in the live remaining-balance summary.
        decimal paye = PaiementService.Paye(id);
        // The deposit-refund box starts ticked only when a deposit is currently held.
        var fields = new List<Field>
        {
            new("retour", "Date et heure de retour", FT.DateTime, new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0)),
            new("km", "Km au retour", FT.Int, ct.KmDepart),
            new Field("carb", "Carburant au retour", FT.Combo, ct.CarburantDepart ?? "Plein").Opts(Carburants),
            new("frais", "Frais supplémentaires (DA HT)", FT.Dec, 0m),
            new("dommages", "Dommages constatés (→ maintenance, caution conservée)", FT.Check, false),
            new("rembourser", "Rembourser la caution", FT.Check, CautionService.Etat(id).Detenue > 0),
            new("etat", "État du véhicule au retour", FT.Memo, ""),
            new("resume", "", FT.Info, ""),
        };
        // Late fees run from the planned return to the entered return, at the contract's daily
        // rate. They are added to the stored and newly entered extra fees, while the rental itself
        // is still priced over the planned period.
        Montants Final(Dictionary<string, object?> v, out decimal retard)
        {
            retard = TarifService.FraisRetard(ct.DateRetourPrevue, v.T("retour"), ct.TarifJour);
            return TarifService.Calculer(ct.DateDepart, ct.DateRetourPrevue, ct.TarifJour, ct.Remise, ct.FraisSupplementaires + v.M("frais") + retard);
        }
        // dommages is copied out of Save so the step after the dialog knows whether damage was
        // reported.
        bool dommages = false;
        using (var dlg = new EditDialog("Retour du véhicule - " + ct.Numero, fields, "Clôturer le contrat")
        {
            Changed = d =>
            {
                var m = Final(d.Values(), out var retard);
                d.SetInfo("resume", $"Retard : {retard:N0} DA | TTC : {m.TTC:N0} | Reste : {m.TTC - paye:N0} DA");
            },
            Save = d =>
            {
                dommages = d.B("dommages");
                ContratService.Cloturer(id, d.T("retour"), d.I("km"), d.S("carb"), d.S("etat"), d.M("frais"), dommages, d.B("rembourser"));
            }
        })
            if (dlg.ShowDialog() != DialogResult.OK) return false;
        // When damage is reported, the payment and invoice prompts are skipped; only the check-in
        // sheet is offered.
        if (dommages)
        {
            if (Ui.Ask("Des dommages ont été signalés. Ouvrir l'état des lieux pour les consigner et gérer la caution ?")) EtatLieuxForm.Ouvrir(id);
            return true;
        }
        // The contract is reloaded so the total includes whatever Cloturer stored. A balance above
        // 0.005 DA counts as still owed, which absorbs rounding residue.
        decimal reste = TarifService.Calculer(Charger(id)!).TTC - PaiementService.Paye(id);
        if (reste > 0.005m) { if (Ui.Ask($"Reste à payer : {reste:N0} DA TTC. Encaisser maintenant ?")) Encaisser(id); }
        else if (Ui.Ask("Le contrat est soldé. Ouvrir la facture pour la vérifier et la générer ?")) Facture(id);
        return true;
    }

    public static bool Encaisser(int id)
    {
        var ct = Charger(id);
        if (ct == null) return false;
        // An overpaid contract shows a balance of 0, never a negative one.
        decimal reste = Math.Max(0, TarifService.Calculer(ct).TTC - PaiementService.Paye(id));
        // The default payment type is Caution when nothing remains to pay, Solde for a finished
        // contract, and Acompte otherwise. The amount defaults to the balance.
        var fields = new List<Field>
        {
            new("info", "", FT.Info, $"Reste à payer (TTC) : {reste:N0} DA  |  Caution détenue : {CautionService.Etat(id).Detenue:N0} DA"),
            new Field("type", "Type", FT.Combo, reste == 0 ? "Caution" : ct.Statut == "Termine" ? "Solde" : "Acompte").Opts("Acompte", "Solde", "Caution"),
            new Field("mode", "Mode de paiement", FT.Combo, "Especes").Opts(Modes),
            new("montant", "Montant (DA)", FT.Dec, reste, true),
            new("ref", "Référence (n° chèque, virement...)", FT.Text, ""),
            new("timbre", "Timbre", FT.Info, ""),
        };
        // pid receives the new payment's id from Save and is used for the receipt.
        int pid = 0;
        using (var dlg = new EditDialog("Encaissement - " + ct.Numero, fields, "Enregistrer le paiement")
        {
            Changed = d =>
            {
                var v = d.Values();
                // The stamp preview depends on amount, mode and type and is recomputed on every
                // change. The amount to collect shown is the entered amount plus that stamp.
                var t = PaiementService.TimbrePrevu(id, v.M("montant"), v.S("mode"), v.S("type"));
                d.SetInfo("timbre", $"Timbre : {t:N0} DA → à percevoir {v.M("montant") + t:N0} DA");
            },
            Save = d => pid = PaiementService.Ajouter(id, d.M("montant"), d.S("mode"), d.S("type"), d.N("ref"))
        })
            if (dlg.ShowDialog() != DialogResult.OK) return false;
        if (Ui.Ask("Paiement enregistré. Imprimer le reçu ?")) Impression.Recu(pid);
        return true;
    }

    public static bool AjouterFrais(int id)
    {
        var ct = Charger(id);
        if (ct == null) return false;
        // Extra fees are accepted only on a closed contract (status Termine).
        if (ct.Statut != "Termine") { Ui.Warn("Les frais en plus s'ajoutent à un contrat clôturé (retour du véhicule effectué)."); return false; }
        using var dlg = new EditDialog("Frais supplémentaires - " + ct.Numero,
            new List<Field> { new("montant", "Frais supplémentaires (DA HT)", FT.Dec, 0m, true) }, "Enregistrer")
        { Save = d => ContratService.AjouterFrais(id, d.M("montant")) };
        return dlg.ShowDialog() == DialogResult.OK;
    }

    public static void Facture(int id)
    {
        try
        {
            // An active invoice is reopened for editing; otherwise a draft is built from the
            // contract. An InvalidOperationException raised in this block is shown as a warning
            // instead of propagating.
            var d = FacturationService.FactureActive(id) is int fid ? FacturationService.Charger(fid) : FacturationService.Brouillon(id);
            // Printing is offered only when the editor returns the id of a saved invoice.
            if (FactureEditor.Ouvrir(d) is int saved && Ui.Ask("Facture enregistrée. L'imprimer maintenant ?")) Impression.Facture(saved);
        }
        catch (InvalidOperationException e) { Ui.Warn(e.Message); }
    }
}
