/*
 * Lists alerts from AlerteService in the page grid; buttons set a level filter and reload,
 * refresh, or export the grid to CSV.
 */
using System.Drawing;

namespace MelreRia;

// Onglet "Alertes" : permis expirés, retours en retard, véhicules à contrôler, etc.
public class AlertesPage : PageBase
{
    /// <summary>
    /// Null shows every alert; otherwise only alerts whose Niveau matches this text exactly.
    /// </summary>
    private string _niveau;   // null = toutes

    public AlertesPage() : base("Alertes", false)
    {
        AddBtn("Toutes", () => { _niveau = null; LoadData(); }, Ui.Slate, 90);
        AddBtn("Critiques", () => { _niveau = "Critique"; LoadData(); }, Ui.Danger, 100);
        AddBtn("À surveiller", () => { _niveau = "Attention"; LoadData(); }, Color.DarkOrange, 120);
        AddBtn("Actualiser", LoadData, null, 110);
        AddBtn("Exporter CSV", () => Ui.ExportCsv(Grid, "alertes.csv"), Ui.Slate, 130);
        AlerteService.Style(Grid);
        LoadData();
    }

    public override void LoadData()
    {
        var all = AlerteService.Toutes();
        // Every load fetches all alerts again, then filters them in memory by the current level.
        var show = _niveau == null ? all : all.Where(a => a.Niveau == _niveau).ToList();
        Ui.Bind(Grid, AlerteService.ToTable(show));
    }
}
