/*
 * Lists invoices and credit notes in a searchable grid and offers printing, editing and issuing a
 * credit note on the selected row. Each action gets the row id through Need and stops when it
 * returns false. Editing and crediting are delegated to FacturationService, FactureEditor and
 * EditDialog. After a change, LoadData runs again so the grid shows the new state.
 */
using System;
using System.Collections.Generic;

namespace MelreRia
{
    /// <summary>
    /// Factures des contrats : aperçu / impression, modification et émission d'un avoir.
    /// La TVA est rappelée dans les colonnes.
    /// </summary>
    public class FacturesPage : PageBase
    {
        /// <summary>
        /// Adds the three action buttons, then fills the grid straight away.
        /// </summary>
        public FacturesPage() : base("Factures", true)
        {
            AddBtn("Imprimer / aperçu", () => { if (Need(out int id)) Impression.Facture(id); }, null, 160);
            AddBtn("Modifier", Modifier, null, 100);
            AddBtn("Émettre un avoir", Avoir, Ui.Danger, 150);
            LoadData();
        }

        protected override void OnRowDoubleClick() { if (Need(out int id)) Impression.Facture(id); }

        public override void LoadData()
        {
            // The Avoir sur column comes from the self-join on FactureOrigineId, so it is filled
            // only for credit notes. The Annulée par subquery finds the credit note that points
            // back at this invoice. The same @q pattern is matched against invoice number, client
            // name and contract number.
            string sql = @"SELECT f.Id, f.Numero AS ""N°"", " + Db.D("f.DateFacture") + @" AS ""Date"", ct.Numero AS ""Contrat"",
                     cl.Nom || ' ' || COALESCE(cl.Prenom,'') AS ""Client"", f.TotalHT AS ""Total HT"", f.TauxTVA AS ""TVA %"",
                     f.TimbreFiscal AS ""Timbre"", f.TotalTTC AS ""Total TTC"",
                     COALESCE(o.Numero,'') AS ""Avoir sur"",
                     COALESCE((SELECT a.Numero FROM Facture a WHERE a.FactureOrigineId = f.Id),'') AS ""Annulée par"",
                     COALESCE(strftime('%d/%m/%Y', f.ModifieLe),'') AS ""Modifiée le""
                     FROM Facture f JOIN Contrat ct ON ct.Id = f.ContratId JOIN Client cl ON cl.Id = ct.ClientId
                     LEFT JOIN Facture o ON o.Id = f.FactureOrigineId
                     WHERE f.Numero LIKE @q OR cl.Nom LIKE @q OR ct.Numero LIKE @q ORDER BY f.Id DESC";
            Ui.Bind(Grid, Db.Table(sql, new { q = Like }));
            // Only the three amount columns get whole-number formatting; the TVA % column keeps
            // its raw value.
            Ui.Fmt(Grid, "N0", new[] { "Total HT", "Timbre", "Total TTC" });
        }

        private void Modifier()
        {
            if (!Need(out int id)) return;
            try
            {
                // Charger may throw InvalidOperationException, which the catch below turns into a
                // warning.
                FactureDraft draft = FacturationService.Charger(id);
                if (draft.EstAvoir) { Ui.Warn("Un avoir ne peut pas être modifié."); return; }
                if (draft.Annulee) { Ui.Warn("Cette facture est annulée par un avoir : elle ne peut plus être modifiée."); return; }
                // The grid is reloaded only when the editor returns a non-null result.
                if (FactureEditor.Ouvrir(draft) != null) LoadData();
            }
            catch (InvalidOperationException e) { Ui.Warn(e.Message); }
        }

        /// <summary>
        /// Émet un avoir qui ANNULE la facture en totalité, puis propose de l'imprimer.
        /// L'agence pourra ensuite facturer le contrat à nouveau via le bouton Facture de la page Contrats,
        /// s'il y a eu une erreur.
        /// </summary>
        private void Avoir()
        {
            if (!Need(out int id)) return;
            var origine = Db.One<Facture>("SELECT * FROM Facture WHERE Id=@id", new { id });
            if (origine == null) return;
            // A row with FactureOrigineId set is itself a credit note, so it cannot be credited.
            if (origine.FactureOrigineId.HasValue) { Ui.Warn("Cette ligne est déjà un avoir."); return; }
            List<Field> f = new List<Field>
            {
                new Field("motif", "Motif de l'avoir", FT.Text, "", true),
                new Field("info", "", FT.Info, "L'avoir annule la facture en totalité. Vous pourrez ensuite refacturer le contrat (bouton Facture de la page Contrats).", false)
            };
            var dlg = new EditDialog("Avoir sur la facture " + origine.Numero, f, "Émettre l'avoir");
            int avoirId = 0;
            // avoirId is set only when Save runs, and is read after OK to print that credit note.
            dlg.Save = d => avoirId = FacturationService.Avoir(id, d.S("motif"));
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
            LoadData();
            if (Ui.Ask("Avoir émis. L'imprimer maintenant ?")) Impression.Facture(avoirId);
        }
    }
}
