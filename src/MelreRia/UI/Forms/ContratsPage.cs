/*
 * Shows rental contracts in a grid built row by row. LoadData runs one query for contract, client,
 * vehicle, payments, invoice and deposit figures, then in C# computes the TTC total through
 * TarifService, the balance due and a display status. Each toolbar button works on the selected id
 * and calls LoadData again only when its ContratUi call reports a change. Annuler asks whether
 * money already received should be refunded and then passes that choice to ContratService.
 */
using System.Data;

namespace MelreRia;

public class ContratsPage : PageBase
{
    public ContratsPage() : base("Contrats de location", true)
    {
        // Nouveau contrat needs no selection, and the grid refreshes only when Nouveau returns
        // true.
        AddBtn("Nouveau contrat", () => { if (ContratUi.Nouveau()) LoadData(); }, null, 150);
        AddBtn("Modifier", () => { if (Need(out var id) && ContratUi.Modifier(id)) LoadData(); }, Ui.Slate, 110);
        AddBtn("Retour / clôture", () => { if (Need(out var id) && ContratUi.Retour(id)) LoadData(); }, Ui.Success, 150);
        AddBtn("Encaisser", () => { if (Need(out var id) && ContratUi.Encaisser(id)) LoadData(); }, null, 110);
        AddBtn("État des lieux / caution", () => { if (Need(out var id)) { EtatLieuxForm.Ouvrir(id); LoadData(); } }, Ui.Slate, 200);
        AddBtn("Imprimer contrat", () => { if (Need(out var id)) Impression.Contrat(id); }, Ui.Slate, 150);
        AddBtn("Rappel client", () => {
            if (!Need(out var id)) return;
            var r = MessageService.ForContrat(id);
            // A null result from ForContrat is reported as a contract that is not in progress, so
            // no dialog opens.
            if (r == null) { Ui.Warn("Un rappel n'est possible que pour un contrat en cours."); return; }
            RappelDialog.Ouvrir(r);
        }, Ui.Slate, 140);
        AddBtn("Frais en plus", () => { if (Need(out var id) && ContratUi.AjouterFrais(id)) LoadData(); }, Ui.Slate, 120);
        AddBtn("Facture (éditer)", () => { if (Need(out var id)) { ContratUi.Facture(id); LoadData(); } }, Ui.Slate, 150);
        AddBtn("Annuler", Annuler, Ui.Danger, 100);
        // la barre est plus large que la fenêtre : on l'élargit au besoin au lieu de tronquer les boutons à droite
        Bar.AutoSize = true;
        Bar.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        LoadData();
    }

    protected override void OnRowDoubleClick() { if (Need(out var id) && ContratUi.Modifier(id)) LoadData(); }

    public override void LoadData()
    {
        // requête unique pour le payé et la facture
        var contrats = Db.Q<ContratRow>($@"SELECT ct.*, cl.Nom || ' ' || COALESCE(cl.Prenom,'') AS ClientNom,
            v.Marque || ' ' || v.Modele || ' - ' || v.Immatriculation AS VehiculeLibelle,
            CAST((SELECT COALESCE(SUM(CASE p.Type WHEN 'RemboursementAcompte' THEN -p.Montant ELSE p.Montant END),0) FROM Paiement p WHERE p.ContratId = ct.Id AND p.Type IN ('Acompte','Solde','RemboursementAcompte')) AS REAL) AS Paye,
            (SELECT f.Numero FROM Facture f WHERE f.ContratId = ct.Id AND f.FactureOrigineId IS NULL AND NOT EXISTS (SELECT 1 FROM Facture a WHERE a.FactureOrigineId = f.Id)) AS FactureNumero,
            {CautionService.SqlEncaissee("ct")} AS CautionEncaissee, {CautionService.SqlRestituee("ct")} AS CautionRestituee,
            {CautionService.SqlRetenu("ct")} AS CautionRetenu, {CautionService.SqlDetenue("ct")} AS CautionDetenue
            FROM Contrat ct JOIN Client cl ON cl.Id = ct.ClientId JOIN Vehicule v ON v.Id = ct.VehiculeId
            WHERE ct.Numero LIKE @q OR cl.Nom LIKE @q OR cl.Prenom LIKE @q OR v.Immatriculation LIKE @q
            ORDER BY ct.Id DESC", new { q = Like });
        var dt = new DataTable();
        // The hidden Id column comes first, then nine text columns and four decimal columns.
        // Rows.Add below must supply its values in exactly this order.
        dt.Columns.Add("Id", typeof(int));
        foreach (var c in new[] { "N°", "Client", "Véhicule", "Départ", "Retour prévu", "Retour réel", "Statut", "Caution", "Facture" }) dt.Columns.Add(c, typeof(string));
        foreach (var c in new[] { "Total TTC", "Payé", "Reste", "Caution détenue" }) dt.Columns.Add(c, typeof(decimal));
        foreach (var ct in contrats)
        {
            decimal ttc = TarifService.Calculer(ct).TTC, paye = ct.Paye;
            // A cancelled contract never shows a balance due, whatever was paid.
            decimal reste = ct.Statut == "Annule" ? 0 : ttc - paye;
            string statut;
            switch (ct.Statut)
            {
                case "EnCours": statut = ct.DateRetourPrevue < DateTime.Now ? "EnCours (retard)" : "EnCours"; break;
                // A balance of 0.005 or less counts as settled. With a TTC of 20000 and 19999.999
                // paid, the balance is 0.001 and the status is "Soldé - à facturer".
                case "Termine": statut = ct.FactureNumero != null ? "Facturé" : (reste <= 0.005m ? "Soldé - à facturer" : "À solder"); break;
                default: statut = ct.Statut; break;
            }
            dt.Rows.Add(ct.Id, ct.Numero, ct.ClientNom, ct.VehiculeLibelle,
                ct.DateDepart.ToString("dd/MM/yyyy HH:mm"), ct.DateRetourPrevue.ToString("dd/MM/yyyy HH:mm"),
                ct.DateRetourReelle?.ToString("dd/MM/yyyy HH:mm") ?? "", statut,
                CautionService.Libelle(new CautionEtat(ct.CautionEncaissee, ct.CautionRetenu, ct.CautionRestituee), ct.Statut, ct.Caution),
                ct.FactureNumero ?? "",
                ttc, paye, reste, ct.CautionDetenue);
        }
        Ui.Bind(Grid, dt);
        // The four money columns are bound as decimals so they display with the N0 format.
        Ui.Fmt(Grid, "N0", "Total TTC", "Payé", "Reste", "Caution détenue");
    }

    private void Annuler()
    {
        if (!Need(out var id)) return;
        if (!Ui.Ask("Annuler ce contrat en cours ?")) return;
        decimal dejaPaye = PaiementService.Paye(id);
        decimal cautionDetenue = PaiementService.CautionDetenue(id);
        bool rembourser = false;
        // A refund question is asked only when something was paid or a deposit is still held.
        // Otherwise rembourser stays false.
        if (dejaPaye > 0 || cautionDetenue > 0)
            rembourser = Ui.Ask($"Des sommes ont été encaissées (acompte/solde : {dejaPaye:N0} DA, caution détenue : {cautionDetenue:N0} DA).\n\n" +
                                "Oui = les rembourser en espèces (remboursement enregistré)\n" +
                                "Non = l'agence les conserve (ex. pénalité d'annulation)");
        // An InvalidOperationException from ContratService.Annuler is shown as a warning, and the
        // grid keeps its current data.
        try { ContratService.Annuler(id, rembourser); LoadData(); }
        catch (InvalidOperationException ex) { Ui.Warn(ex.Message); }
    }
}
