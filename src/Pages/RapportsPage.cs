/*
 * Computes, per vehicle, the rented days, occupancy rate, revenue from closed contracts and
 * maintenance cost over a date range picked in the toolbar, then binds them to the grid with a
 * totals line. The constructor builds the toolbar and runs a first calculation. Each click on
 * Calculer recomputes everything from the database, and the export button writes whatever the grid
 * currently holds.
 */
using System.Data;

namespace MelreRia;

public class RapportsPage : PageBase
{
    private readonly DateTimePicker _du, _au;
    private readonly Label _sum;

    public RapportsPage() : base("Rapports - occupation et rentabilité", false)
    {
        // The range defaults to the first day of the current month through today.
        _du = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 110, Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), Margin = new Padding(0, 6, 8, 0) };
        _au = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 110, Value = DateTime.Today, Margin = new Padding(0, 6, 8, 0) };
        _sum = new Label { AutoSize = true, Font = new Font("Segoe UI", 10, FontStyle.Bold), ForeColor = Ui.Slate, Margin = new Padding(0, 10, 0, 0) };
        AddLabel("Période du");
        Bar.Controls.Add(_du);
        AddLabel("au");
        Bar.Controls.Add(_au);
        AddBtn("Calculer", LoadData, null, 110);
        var export = AddBtn("Exporter CSV", () => Ui.ExportCsv(Grid, "rapport_vehicules.csv"), Ui.Slate, 130);
        Bar.SetFlowBreak(export, true);
        Bar.Controls.Add(_sum);
        LoadData();
    }

    public override void LoadData()
    {
        // The end is made exclusive by adding one day. A range from the 1st to the 30th gives du =
        // 1st, au = 31st and days = 30, and a single-day range gives days = 1, so the later
        // division is never by zero.
        var du = _du.Value.Date; var au = _au.Value.Date.AddDays(1);
        if (au <= du) { Ui.Warn("Période invalide."); return; }
        double days = (au - du).TotalDays;
        var vehs = Db.Q<Vehicule>("SELECT * FROM Vehicule ORDER BY Marque, Modele");
        // Only EnCours and Termine contracts are read, so any other status adds no days and no
        // revenue.
        var cts = Db.Q<Contrat>("SELECT * FROM Contrat WHERE Statut IN ('EnCours','Termine')");
        // Dates are compared as yyyy-MM-dd strings, inclusive at both ends, which is why a day is
        // taken back off the exclusive au.
        var mt = Db.Q<SumRow>("SELECT VehiculeId AS Key, CAST(COALESCE(SUM(Cout),0) AS REAL) AS Total FROM Maintenance WHERE date(DateIntervention) BETWEEN @a AND @b GROUP BY VehiculeId", new { a = du.ToString("yyyy-MM-dd"), b = au.AddDays(-1).ToString("yyyy-MM-dd") });

        var dt = new DataTable();
        dt.Columns.Add("Véhicule", typeof(string)); dt.Columns.Add("Contrats clos", typeof(int));
        dt.Columns.Add("Jours loués", typeof(double)); dt.Columns.Add("Occupation %", typeof(double));
        dt.Columns.Add("Revenus HT", typeof(decimal)); dt.Columns.Add("Maintenance", typeof(decimal));
        dt.Columns.Add("Résultat", typeof(decimal));
        decimal revT = 0, mtT = 0;
        foreach (var v in vehs)
        {
            double loue = 0; decimal rev = 0; int nb = 0;
            foreach (var c in cts.Where(x => x.VehiculeId == v.Id))
            {
                // A contract without an actual return counts until its planned return, or until
                // now once that date has passed, so an overdue rental keeps adding days.
                DateTime fin = c.DateRetourReelle ?? (c.DateRetourPrevue > DateTime.Now ? c.DateRetourPrevue : DateTime.Now);
                // The contract is clipped to the period. A contract running from the 25th into the
                // next month, in a 1st–30th period, counts from the 25th up to au.
                DateTime i = c.DateDepart > du ? c.DateDepart : du;
                DateTime f = fin < au ? fin : au;
                if (f > i) loue += (f - i).TotalDays;
                // Revenue and the closed-contract count come only from finished contracts whose
                // actual return falls inside the period, however many of their days lie in it.
                if (c.Statut == "Termine" && c.DateRetourReelle is { } rr && rr >= du && rr < au) { rev += TarifService.Calculer(c).HT; nb++; }
            }
            decimal maint = mt.Where(m => m.Key == v.Id).Sum(m => m.Total);
            revT += rev; mtT += maint;
            // For example, 12 rented days in a 30-day period give 12 / 30 × 100 = 40.0 %.
            dt.Rows.Add(v.Libelle, nb, Math.Round(loue, 1), Math.Round(loue / days * 100, 1), rev, maint, rev - maint);
        }
        Ui.Bind(Grid, dt);
        Ui.Fmt(Grid, "N0", "Revenus HT", "Maintenance", "Résultat");
        Ui.Fmt(Grid, "N1", "Jours loués", "Occupation %");
        _sum.Text = $"Revenus HT : {revT:N0} DA   |   Maintenance : {mtT:N0} DA   |   Résultat : {revT - mtT:N0} DA";
    }
}
