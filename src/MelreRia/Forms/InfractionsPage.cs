/*
 * Lists traffic infractions and fines tied to rental contracts, and lets the user record, re-bill
 * or delete them. LoadData joins each infraction to its contract, client and vehicle, and filters
 * on a single search pattern. Each action writes to the Infraction table and then reloads the
 * grid. Re-billing sets the infraction's flag, and it adds the amount to the contract's
 * FraisSupplementaires only while that contract's status is EnCours.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MelreRia
{
    public class InfractionsPage : PageBase
    {
        public InfractionsPage() : base("Infractions et amendes", true)
        {
            AddBtn("Ajouter", Ajouter);
            AddBtn("Refacturer", Refacturer, Color.DarkOrange);
            AddBtn("Supprimer", Supprimer, Ui.Danger);
            LoadData();
        }

        public override void LoadData()
        {
            // The same @q pattern is tested against contract number, client surname and plate, so
            // a match on any one keeps the row. COALESCE on Prenom matters because concatenating
            // NULL with || yields NULL, which would blank the whole client name. Newest
            // infractions come first.
            string sql = @"SELECT i.Id, ct.Numero AS ""Contrat"", cl.Nom || ' ' || COALESCE(cl.Prenom,'') AS ""Client"", v.Immatriculation AS ""Véhicule"",
                     " + Db.D("i.DateInfraction") + @" AS ""Date"", COALESCE(i.Nature,'') AS ""Nature"", i.Montant AS ""Montant"",
                     CASE i.Refacturee WHEN 1 THEN 'Oui' ELSE 'Non' END AS ""Refacturée""
                     FROM Infraction i JOIN Contrat ct ON ct.Id = i.ContratId JOIN Client cl ON cl.Id = ct.ClientId JOIN Vehicule v ON v.Id = ct.VehiculeId
                     WHERE ct.Numero LIKE @q OR cl.Nom LIKE @q OR v.Immatriculation LIKE @q ORDER BY i.DateInfraction DESC";
            Ui.Bind(Grid, Db.Table(sql, new { q = Like }));
            Ui.Fmt(Grid, "N0", "Montant");
        }

        private void Ajouter()
        {
            // Contracts are listed newest Id first, with a label joining number, client surname
            // and plate, so the most recent contracts sit at the top of the combo.
            var contrats = Db.Q<Opt>(@"SELECT ct.Id AS Id, ct.Numero || ' - ' || cl.Nom || ' - ' || v.Immatriculation AS Texte
                              FROM Contrat ct JOIN Client cl ON cl.Id = ct.ClientId JOIN Vehicule v ON v.Id = ct.VehiculeId ORDER BY ct.Id DESC");
            // With no contract the form is never opened, since every infraction must point to a
            // ContratId.
            if (contrats.Count == 0) { Ui.Warn("Aucun contrat enregistré."); return; }
            var fields = new List<Field>
            {
                new Field("ct","Contrat", FT.Combo, null, true).With(contrats.Select(c => new Item { Key = c.Id, Text = c.Texte })),
                new Field("date","Date de l'infraction", FT.Date, DateTime.Today),
                new Field("nature","Nature (excès de vitesse, stationnement...)", FT.Text,"",true),
                new Field("montant","Montant (DA)", FT.Dec, 0m)
            };
            var d = new EditDialog("Nouvelle infraction", fields, "Enregistrer")
            {
                Save = v => Db.Exec("INSERT INTO Infraction (ContratId, DateInfraction, Nature, Montant, Refacturee) VALUES (@c, @d, @n, @m, 0)",
                    new { c = v.K("ct"), d = Db.S(v.T("date")), n = v.S("nature"), m = v.M("montant") })
            };
            if (d.ShowDialog() == DialogResult.OK) LoadData();
        }

        private void Refacturer()
        {
            int id; if (!Need(out id)) return;
            // An infraction already flagged 1 is refused, which keeps its amount from being added
            // to the contract a second time.
            if (Db.Scalar<int>("SELECT Refacturee FROM Infraction WHERE Id=@id", new { id }) == 1) { Ui.Warn("Cette infraction est déjà refacturée."); return; }
            int contratId = Db.Scalar<int>("SELECT ContratId FROM Infraction WHERE Id=@id", new { id });
            decimal montant = Db.Scalar<decimal>("SELECT Montant FROM Infraction WHERE Id=@id", new { id });
            string statut = Db.Scalar<string>("SELECT Statut FROM Contrat WHERE Id=@contratId", new { contratId });
            // The flag is set before the status check, so it ends up set in both branches below.
            Db.Exec("UPDATE Infraction SET Refacturee=1 WHERE Id=@id", new { id });
            // Only an EnCours contract gets the amount added to FraisSupplementaires; with any
            // other status only the flag changes. Example: a fine of 5000 on an EnCours contract
            // holding 2000 of extra fees raises them to 7000.
            if (statut == "EnCours")
            {
                Db.Exec("UPDATE Contrat SET FraisSupplementaires = FraisSupplementaires + @montant WHERE Id=@contratId",
                    new { montant, contratId });
                Ui.Info("Montant ajouté aux frais supplémentaires du contrat en cours.");
            }
            else Ui.Info("Infraction marquée refacturée. Le contrat étant clôturé, encaissez le montant via Contrats → Encaisser.");
            LoadData();
        }

        private void Supprimer()
        {
            int id; if (!Need(out id)) return;
            if (!Ui.Ask("Supprimer cette infraction ?")) return;
            Db.Exec("DELETE FROM Infraction WHERE Id=@id", new { id }); LoadData();
        }
    }
}
