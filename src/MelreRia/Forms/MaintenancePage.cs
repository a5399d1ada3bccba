/*
 * Records vehicle maintenance work and manages the vehicle status that this work affects. LoadData
 * lists interventions with their vehicle, filtered by one search pattern on plate, make or type.
 * Ajouter builds a form and prefills the mileage from the chosen vehicle. On save it inserts the
 * intervention, raises the vehicle's Kilometrage when the entered value is higher, and can set its
 * status to Maintenance. FinIntervention later puts such a vehicle back to Disponible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace MelreRia
{
    public class MaintenancePage : PageBase
    {
        public MaintenancePage() : base("Maintenance", true)
        {
            AddBtn("Ajouter", Ajouter);
            AddBtn("Fin d'intervention", FinIntervention, Ui.Success, 160);
            AddBtn("Supprimer", Supprimer, Ui.Danger);
            LoadData();
        }

        public override void LoadData()
        {
            string sql = @"SELECT m.Id, v.Marque || ' ' || v.Modele || ' - ' || v.Immatriculation AS ""Véhicule"", " + Db.D("m.DateIntervention") + @" AS ""Date"",
                     m.Type AS ""Type"", m.Kilometrage AS ""Km"", m.Cout AS ""Coût"", COALESCE(m.Description,'') AS ""Description""
                     FROM Maintenance m JOIN Vehicule v ON v.Id = m.VehiculeId
                     WHERE v.Immatriculation LIKE @q OR v.Marque LIKE @q OR m.Type LIKE @q ORDER BY m.DateIntervention DESC";
            Ui.Bind(Grid, Db.Table(sql, new { q = Like }));
            Ui.Fmt(Grid, "N0", "Km", "Coût");
        }

        private void Ajouter()
        {
            // All vehicles are read once here; the same list fills the combo and later supplies
            // the mileage prefill, so the prefill reflects the data as it was when the dialog
            // opened.
            var vehs = Db.Q<Vehicule>("SELECT * FROM Vehicule ORDER BY Marque, Modele");
            if (vehs.Count == 0) { Ui.Warn("Ajoutez d'abord un véhicule."); return; }
            var fields = new List<Field>
            {
                new Field("veh","Véhicule", FT.Combo, null, true).With(vehs.Select(v => new Item { Key = v.Id, Text = v.Libelle })),
                new Field("date","Date", FT.Date, DateTime.Today),
                new Field("type","Type d'intervention", FT.Combo, "Vidange").Opts("Vidange","Pneus","Freins","Batterie","Courroie","Révision","Carrosserie","Réparation mécanique","Autre"),
                new Field("km","Kilométrage", FT.Int, 0),
                new Field("cout","Coût (DA)", FT.Dec, 0m),
                new Field("immo","Immobiliser le véhicule", FT.Check, false),
                new Field("desc","Description", FT.Memo, "")
            };
            var d = new EditDialog("Nouvelle intervention", fields, "Enregistrer")
            {
                Save = v => {
                    int vid = v.K("veh").Value;
                    // Immobilising a vehicle whose status is Loue is refused. The exception is
                    // thrown before any insert, so nothing is written for that attempt.
                    if (v.B("immo") && Db.Scalar<string>("SELECT Statut FROM Vehicule WHERE Id=@vid", new { vid }) == "Loue")
                        throw new InvalidOperationException("Ce véhicule est actuellement loué : impossible de l'immobiliser.");
                    Db.Exec("INSERT INTO Maintenance (VehiculeId, DateIntervention, Type, Kilometrage, Cout, Description) VALUES (@vid, @date, @type, @km, @cout, @desc)",
                        new { vid, date = Db.S(v.T("date")), type = v.S("type"), km = v.I("km"), cout = v.M("cout"), desc = v.N("desc") });
                    // MAX keeps the stored mileage from going down: with 48000 stored, entering
                    // 45000 leaves 48000, while entering 52000 stores 52000.
                    Db.Exec("UPDATE Vehicule SET Kilometrage = MAX(Kilometrage, @km) WHERE Id=@vid", new { vid, km = v.I("km") });
                    // The status becomes Maintenance only when the box is checked; otherwise the
                    // vehicle keeps its current status.
                    if (v.B("immo")) Db.Exec("UPDATE Vehicule SET Statut='Maintenance' WHERE Id=@vid", new { vid });
                }
            };
            // last remembers which vehicle Id was already prefilled. The mileage field is
            // overwritten only when the selection changes, not on edits to other fields, so a
            // mileage the user typed is not reset.
            int last = -1;
            d.Changed = ed => {
                int? id = ed.Values().K("veh");
                if (id != null && id.Value != last) { last = id.Value; ed.SetNum("km", vehs.First(x => x.Id == id.Value).Kilometrage); }
            };
            if (d.ShowDialog() == DialogResult.OK) LoadData();
        }

        private void FinIntervention()
        {
            int id; if (!Need(out id)) return;
            int vid = Db.Scalar<int>("SELECT VehiculeId FROM Maintenance WHERE Id=@id", new { id });
            // The Statut='Maintenance' condition leaves a vehicle in any other status, such as
            // Loue, unchanged; the message below is shown either way. The grid is not reloaded
            // because no Maintenance row changes.
            Db.Exec("UPDATE Vehicule SET Statut='Disponible' WHERE Id=@vid AND Statut='Maintenance'", new { vid });
            Ui.Info("Le véhicule est de nouveau disponible.");
        }

        private void Supprimer()
        {
            int id; if (!Need(out id)) return;
            if (!Ui.Ask("Supprimer cette intervention ?")) return;
            // Deleting an intervention leaves the vehicle's status and mileage as they are.
            Db.Exec("DELETE FROM Maintenance WHERE Id=@id", new { id }); LoadData();
        }
    }
}
