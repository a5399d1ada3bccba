/*
 * Shows payments within a date range, with totals for that range. LoadData reads the two date
 * pickers and the search text, and it reruns whenever either date changes. The grid is filtered by
 * both the dates and the search text, while the three totals in the bar use the dates only. A
 * receipt for the selected payment is printed from the button or by double-clicking a row.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MelreRia
{
    public class PaiementsPage : PageBase
    {
        private readonly DateTimePicker _du, _au;
        private readonly Label _tot;

        public PaiementsPage() : base("Paiements", true)
        {
            // By default the range runs from the first day of the current month to today.
            _du = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 110, Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), Margin = new Padding(0, 6, 8, 0) };
            _au = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 110, Value = DateTime.Today, Margin = new Padding(0, 6, 8, 0) };
            _tot = new Label { AutoSize = true, Font = new Font("Segoe UI", 10, FontStyle.Bold), ForeColor = Ui.Success, Margin = new Padding(12, 10, 0, 0) };
            AddBtn("Imprimer reçu", () => { int id; if (Need(out id)) Impression.Recu(id); }, null, 140);
            AddLabel("Du"); Bar.Controls.Add(_du); AddLabel("au"); Bar.Controls.Add(_au);
            _du.ValueChanged += (_, _) => LoadData(); _au.ValueChanged += (_, _) => LoadData();
            Bar.Controls.Add(_tot);
            LoadData();
        }

        protected override void OnRowDoubleClick() { int id; if (Need(out id)) Impression.Recu(id); }

        public override void LoadData()
        {
            // Dates are sent as yyyy-MM-dd text and compared with date(p.DatePaiement), which
            // drops the time part. Both end days are therefore included, so a payment made late on
            // the last day still counts.
            var p = new { du = _du.Value.ToString("yyyy-MM-dd"), au = _au.Value.ToString("yyyy-MM-dd"), q = Like };
            string sql = @"SELECT p.Id, " + Db.DT("p.DatePaiement") + @" AS ""Date"", ct.Numero AS ""Contrat"", cl.Nom || ' ' || COALESCE(cl.Prenom,'') AS ""Client"",
                     p.Montant AS ""Montant"", p.Mode AS ""Mode"", p.Type AS ""Type"", p.Timbre AS ""Timbre"", COALESCE(p.Reference,'') AS ""Référence""
                     FROM Paiement p JOIN Contrat ct ON ct.Id = p.ContratId JOIN Client cl ON cl.Id = ct.ClientId
                     WHERE date(p.DatePaiement) BETWEEN @du AND @au AND (ct.Numero LIKE @q OR cl.Nom LIKE @q)
                     ORDER BY p.DatePaiement DESC";
            Ui.Bind(Grid, Db.Table(sql, p));
            Ui.Fmt(Grid, "N0", "Montant", "Timbre");
            // Collected revenue counts Acompte and Solde and subtracts RemboursementAcompte;
            // cautions and other types are left out. Example: acomptes of 10000, a solde of 25000
            // and one refund of 3000 give 32000.
            decimal enc = Db.Scalar<decimal>(@"SELECT COALESCE(SUM(CASE Type WHEN 'RemboursementAcompte' THEN -Montant ELSE Montant END),0) FROM Paiement
                WHERE Type IN ('Acompte','Solde','RemboursementAcompte') AND date(DatePaiement) BETWEEN @du AND @au", p);
            // Timbre is summed over every payment type in the range, not only over the types
            // counted as revenue.
            decimal timbre = Db.Scalar<decimal>("SELECT COALESCE(SUM(Timbre),0) FROM Paiement WHERE date(DatePaiement) BETWEEN @du AND @au", p);
            // Net deposits are cautions received minus cautions refunded, minus the retentions
            // dated in the range. Example: 20000 received, 15000 refunded and 2000 retained give
            // 3000.
            decimal cau = Db.Scalar<decimal>("SELECT COALESCE(SUM(CASE Type WHEN 'Caution' THEN Montant WHEN 'RemboursementCaution' THEN -Montant ELSE 0 END),0) FROM Paiement WHERE date(DatePaiement) BETWEEN @du AND @au", p) -
                      Db.Scalar<decimal>(@"SELECT COALESCE(SUM(Montant),0) FROM Retenue WHERE date(DateRetenue) BETWEEN @du AND @au", p);
            _tot.Text = $"Encaissé (hors timbre) : {enc:N0} DA   |   Timbre perçu : {timbre:N0} DA   |   Cautions nettes : {cau:N0} DA";
        }
    }
}
