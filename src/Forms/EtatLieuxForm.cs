/*
 * Shows and edits one rental contract's condition report and deposit in a modal window. The
 * constructor builds two sections, one for damage found at departure and one for new damage found
 * at return, each with a grid, a button bar and an equipment summary line, plus a header and an
 * action bar. Charger rereads the contract, client, vehicle, deposit balance and damages and
 * refills every control. Each action opens an edit dialog whose save callback calls
 * EtatLieuxService or CautionService, then calls Charger again on OK so the window matches the
 * stored data.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MelreRia
{
    public class EtatLieuxForm : LForm
    {
        /// <summary>
        /// Contract id fixed at construction; every query and service call in the form is scoped to
        /// it.
        /// </summary>
        private readonly int _id;
        /// <summary>
        /// Header text is set in Charger over three lines, which is why the height is 96.
        /// </summary>
        private readonly Label _info = new Label
        {
            Dock = DockStyle.Top,
            Height = 96,
            Padding = new Padding(16, 10, 16, 0),
            Font = new Font("Segoe UI", 10f),
            ForeColor = Ui.Slate
        };
        private readonly DataGridView _gDepart = Ui.Grid();
        private readonly DataGridView _gRetour = Ui.Grid();
        /// <summary>
        /// Each summary label is docked under its phase's grid and filled from
        /// EtatLieuxService.Resume in Charger.
        /// </summary>
        private readonly Label _eqDepart = EqLabel();
        private readonly Label _eqRetour = EqLabel();

        /// <summary>
        /// Static because field initializers cannot call instance members.
        /// </summary>
        private static Label EqLabel()
        {
            return new Label
            {
                Dock = DockStyle.Bottom,
                Height = 28,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Ui.Slate
            };
        }

        /// <summary>
        /// The using block disposes the form once the modal dialog closes.
        /// </summary>
        public static void Ouvrir(int contratId)
        {
            using (var f = new EtatLieuxForm(contratId))
                f.ShowDialog();
        }

        public EtatLieuxForm(int contratId)
        {
            _id = contratId;
            // The contract number is used only in the window title.
            string numero = Db.Scalar<string>("SELECT Numero FROM Contrat WHERE Id=@contratId", new { contratId });
            Text = "État des lieux et caution - " + numero;
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(900, 620);
            ClientSize = new Size(1040, 760);
            Font = Ui.F;
            BackColor = Ui.Bg;

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(16, 0, 16, 8)
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            layout.Controls.Add(Section("État au départ (dommages existants)", "Depart", _gDepart, _eqDepart), 0, 0);
            layout.Controls.Add(Section("Retour (nouveaux dommages constatés)", "Retour", _gRetour, _eqRetour), 0, 1);

            var acts = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 62,
                BackColor = Ui.Bg,
                Padding = new Padding(16, 13, 0, 0)
            };
            acts.Controls.Add(Ui.Btn("Retenir sur la caution", Retenir, Ui.Danger, 190));
            acts.Controls.Add(Ui.Btn("Restituer la caution", Restituer, Ui.Success, 180));
            acts.Controls.Add(Ui.Btn("Imprimer", () => Impression.EtatLieux(_id), Ui.Slate, 120));
            acts.Controls.Add(Ui.Btn("Fermer", Close, Color.Gray, 100));

            // WinForms docks the last added control first, so _info takes the top, acts the
            // bottom, and layout, added first, fills what remains.
            Controls.Add(layout);
            Controls.Add(acts);
            Controls.Add(_info);
            // Runs last so the grids and labels it fills already exist.
            Charger();
        }

        /// <summary>
        /// Builds one phase's panel; the grid is added before the Bottom label and Top bar so its
        /// Fill docking gets the leftover space.
        /// </summary>
        private Panel Section(string title, string phase, DataGridView g, Label eq)
        {
            var p = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 6) };
            var bar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 46,
                Padding = new Padding(0, 5, 0, 0)
            };
            bar.Controls.Add(new Label
            {
                Text = title,
                AutoSize = true,
                Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                ForeColor = Ui.Slate,
                Margin = new Padding(0, 8, 18, 0)
            });
            // The lambdas capture phase and g, so each section's buttons only touch their own
            // phase and grid.
            bar.Controls.Add(Ui.Btn("+ Dommage", () => AjouterDommage(phase), null, 110));
            bar.Controls.Add(Ui.Btn("Équipements", () => Equipements(phase), Ui.Slate, 120));
            bar.Controls.Add(Ui.Btn("Supprimer", () => Supprimer(g), Ui.Danger, 100));
            p.Controls.Add(g);
            p.Controls.Add(eq);
            p.Controls.Add(bar);
            return p;
        }

        /// <summary>
        /// Retenu adds up the Retenue rows linked to each damage and shows 0 when there are none.
        /// The accented aliases become the grid column names that Charger passes to Ui.Fmt, so they
        /// must match.
        /// </summary>
        private static DataTable TableDommages(int id, string phase)
        {
            return Db.Table(@"
        SELECT d.Id, d.Zone, d.Nature, d.Gravite AS ""Gravité"", COALESCE(d.Description,'') AS ""Description"",
               d.CoutEstime AS ""Coût estimé"",
               COALESCE((SELECT SUM(r.Montant) FROM Retenue r WHERE r.DommageId = d.Id),0) AS ""Retenu""
        FROM Dommage d WHERE d.ContratId=@id AND d.Phase=@phase ORDER BY d.Id",
                new { id, phase });
        }

        private void Charger()
        {
            var c = Db.One<Contrat>("SELECT * FROM Contrat WHERE Id=@id", new { id = _id });
            var cli = Db.One<Client>("SELECT * FROM Client WHERE Id=@i", new { i = c.ClientId });
            var v = Db.One<Vehicule>("SELECT * FROM Vehicule WHERE Id=@i", new { i = c.VehiculeId });
            var caution = CautionService.Etat(_id);

            // The distance shown is the return reading minus the departure reading, for example
            // 12450 - 12000 gives 450 km. Before return, only the departure reading appears.
            string km = c.KmRetour.HasValue
                ? $"Km : {c.KmDepart:N0} → {c.KmRetour:N0} ({c.KmRetour - c.KmDepart:N0} km parcourus)"
                : $"Km au départ : {c.KmDepart:N0}";
            // Shows "?" while no return fuel level is recorded.
            string car = string.IsNullOrEmpty(c.CarburantRetour) ? "?" : c.CarburantRetour;
            // All deposit figures come from CautionService.Etat and are displayed as an equation,
            // for example encaissée 50000 - retenue 12000 - restituée 0 = détenue 38000.
            _info.Text =
                $"{c.Numero}  |  {cli.NomComplet}  |  {v.Libelle}  |  Statut : {c.Statut}\n" +
                $"{km}   |   Carburant : {c.CarburantDepart} → {car}\n" +
                $"Caution : encaissée {caution.Encaissee:N0} - retenue {caution.Retenu:N0} - restituée {caution.Restituee:N0} = détenue {caution.Detenue:N0} DA " +
                $"({CautionService.Libelle(caution, c.Statut, c.Caution)})";

            Ui.Bind(_gDepart, TableDommages(_id, "Depart"));
            Ui.Bind(_gRetour, TableDommages(_id, "Retour"));
            // Applied after binding, because the named columns only exist once the table is bound.
            Ui.Fmt(_gDepart, "N0", "Coût estimé", "Retenu");
            Ui.Fmt(_gRetour, "N0", "Coût estimé", "Retenu");
            _eqDepart.Text = EtatLieuxService.Resume(_id, "Depart");
            _eqRetour.Text = EtatLieuxService.Resume(_id, "Retour");
        }

        private void AjouterDommage(string phase)
        {
            var f = new List<Field>
            {
                new Field("zone", "Zone", FT.Combo, "Avant").Opts(EtatLieuxService.Zones),
                new Field("nature", "Nature", FT.Combo, "Rayure").Opts(EtatLieuxService.Natures),
                new Field("gravite", "Gravité", FT.Combo, "Légère").Opts(EtatLieuxService.Gravites),
                new Field("desc", "Description", FT.Memo, ""),
                new Field("cout", "Coût estimé (DA)", FT.Dec, 0m)
            };
            // Any phase other than "Depart" gets the return title.
            var d = new EditDialog(phase == "Depart" ? "Dommage existant au départ" : "Nouveau dommage constaté au retour", f, "Enregistrer")
            {
                Save = dd => EtatLieuxService.AjouterDommage(_id, phase, dd.S("zone"), dd.S("nature"), dd.S("gravite"), dd.N("desc"), dd.M("cout"))
            };
            if (d.ShowDialog() == DialogResult.OK) Charger();
        }

        /// <summary>
        /// Field keys "e0", "e1"… are indexes into EtatLieuxService.Equipements, and the save loop
        /// maps them back by the same index.
        /// </summary>
        private void Equipements(string phase)
        {
            var info = EtatLieuxService.Info(_id, phase);
            // With no stored record for this phase, every equipment item starts checked; otherwise
            // only the items EtatLieuxService.Presents returns are checked.
            var presents = info == null
                ? new List<string>(EtatLieuxService.Equipements)
                : EtatLieuxService.Presents(info);
            var f = new List<Field>();
            for (int i = 0; i < EtatLieuxService.Equipements.Length; i++)
            {
                string e = EtatLieuxService.Equipements[i];
                f.Add(new Field("e" + i, e, FT.Check, presents.Contains(e)));
            }
            // Cleanliness defaults to "Propre" when nothing is stored yet.
            f.Add(new Field("prop", "Propreté du véhicule", FT.Combo, info?.Proprete ?? "Propre")
                .Opts(EtatLieuxService.NiveauxProprete));

            var d = new EditDialog("Équipements et propreté - " + (phase == "Depart" ? "départ" : "retour"), f, "Enregistrer")
            {
                Save = dd =>
                {
                    // Only the checked items are collected and passed with the cleanliness level.
                    var liste = new List<string>();
                    for (int i = 0; i < EtatLieuxService.Equipements.Length; i++)
                        if (dd.B("e" + i)) liste.Add(EtatLieuxService.Equipements[i]);
                    EtatLieuxService.EnregistrerEquipements(_id, phase, liste, dd.S("prop"));
                }
            };
            if (d.ShowDialog() == DialogResult.OK) Charger();
        }

        /// <summary>
        /// Deletes the damage selected in the given grid after a warning check and a confirmation,
        /// then reloads.
        /// </summary>
        private void Supprimer(DataGridView g)
        {
            int? id = Ui.SelId(g);
            if (id == null) { Ui.Warn("Sélectionnez d'abord un dommage dans la liste."); return; }
            if (!Ui.Ask("Supprimer ce dommage ?")) return;
            EtatLieuxService.SupprimerDommage(id.Value);
            Charger();
        }

        /// <summary>
        /// Refuses while the contract is still "EnCours" or when no deposit is held.
        /// </summary>
        private void Retenir()
        {
            var c = Db.One<Contrat>("SELECT * FROM Contrat WHERE Id=@id", new { id = _id });
            if (c.Statut == "EnCours") { Ui.Warn("Clôturez d'abord le contrat (retour du véhicule)."); return; }
            var etat = CautionService.Etat(_id);
            if (etat.Detenue <= 0) { Ui.Warn("Aucune caution détenue sur ce contrat."); return; }

            var dommages = EtatLieuxService.Dommages(_id, "Retour");
            // Only return-phase damages count toward the suggested amount.
            decimal cout = dommages.Sum(x => x.CoutEstime);
            // The suggestion is the remaining damage cost, capped at the held deposit and never
            // below 0. With held 30000, costs 45000 and retained 10000 it gives min(30000, 35000)
            // = 30000. With costs 8000 and retained 10000, -2000 becomes 0.
            decimal suggere = Math.Max(0, Math.Min(etat.Detenue, cout - etat.Retenu));

            // The null-keyed entry records a retention not linked to any damage; the other entries
            // carry the damage id.
            var items = new List<Item>
            {
                new Item { Key = null, Text = "(retenue générale)" }
            };
            items.AddRange(dommages.Select(x => new Item { Key = x.Id, Text = $"{x.Zone} - {x.Nature} ({x.Gravite})" }));

            var f = new List<Field>
            {
                new Field("montant", "Montant retenu (DA)", FT.Dec, suggere, true),
                new Field("motif", "Motif", FT.Text, "Dommages constatés au retour", true),
                new Field("dommage", "Dommage concerné", FT.Combo, null).With(items),
                new Field("info", "", FT.Info, $"Caution détenue : {etat.Detenue:N0} DA")
            };
            var d = new EditDialog("Retenue sur la caution", f, "Enregistrer la retenue")
            {
                Save = dd => CautionService.Retenir(_id, dd.M("montant"), dd.S("motif"), dd.K("dommage"))
            };
            if (d.ShowDialog() == DialogResult.OK) Charger();
        }

        /// <summary>
        /// Same guards as Retenir; the amount defaults to the whole held deposit.
        /// </summary>
        private void Restituer()
        {
            var c = Db.One<Contrat>("SELECT * FROM Contrat WHERE Id=@id", new { id = _id });
            if (c.Statut == "EnCours") { Ui.Warn("Clôturez d'abord le contrat (retour du véhicule)."); return; }
            var etat = CautionService.Etat(_id);
            if (etat.Detenue <= 0) { Ui.Warn("Aucune caution à restituer sur ce contrat."); return; }

            var f = new List<Field>
            {
                new Field("montant", "Montant à restituer (DA)", FT.Dec, etat.Detenue, true),
                new Field("mode", "Mode de remboursement", FT.Combo, "Especes")
                    .Opts(new[] { "Especes", "Cheque", "Virement", "CIB" }),
                new Field("info", "", FT.Info, $"Caution détenue : {etat.Detenue:N0} DA")
            };
            var d = new EditDialog("Restitution de la caution", f, "Restituer")
            {
                Save = dd => CautionService.Restituer(_id, dd.M("montant"), dd.S("mode"))
            };
            if (d.ShowDialog() == DialogResult.OK) Charger();
        }
    }
}
