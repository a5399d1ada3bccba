/*
 * Builds a dashboard page and refreshes it from the database: a header with a greeting, the date,
 * the last update time and a refresh button, a row of seven clickable KPI cards, a fleet donut, a
 * six-month revenue bar chart, and three grids for alerts, upcoming returns and upcoming
 * departures. The constructor lays out the grid and wires clicks so that cards and grid rows raise
 * Go with a page name. LoadData runs the queries and pushes the results into the cards, charts and
 * grids. A one-minute timer repeats LoadData while the page is shown and its form is not
 * minimized. Signature strings stop the charts from replaying their animation when the data has
 * not changed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Guna.UI2.WinForms;

namespace MelreRia
{
    /// <summary>
    /// KPI opérationnels : tout est cliquable vers la liste adéquate, le camembert et l'histogramme
    /// sont animés à l'arrivée et les tableaux affichent l'état en couleur.
    /// </summary>
    public class DashboardPage : PageBase
    {
        private Guna2Button _refresh;
        /// <summary>
        /// Raised with the name of the list page to open; the null-conditional invoke makes a click
        /// do nothing when no handler is subscribed.
        /// </summary>
        public event Action<string> Go;

        private readonly KpiCard _kDispo = new KpiCard { Caption = "Flotte disponible", Icon = "car" };
        private readonly KpiCard _kCours = new KpiCard { Caption = "Contrats en cours", Icon = "contract" };
        private readonly KpiCard _kAuj = new KpiCard { Caption = "Retours aujourd'hui", Icon = "planning" };
        private readonly KpiCard _kRetard = new KpiCard { Caption = "En retard", Icon = "alert" };
        private readonly KpiCard _kCa = new KpiCard { Caption = "CA du mois (hors timbre)", Icon = "coins" };
        private readonly KpiCard _kAlert = new KpiCard { Caption = "Alertes actives", Icon = "warning" };
        private readonly KpiCard _kRappel = new KpiCard { Caption = "Rappels à envoyer", Icon = "bell" };
        private readonly DonutChart _donut = new DonutChart();
        private readonly BarChart _bars = new BarChart();
        private readonly DataGridView _gAlert = Ui.Grid();
        private readonly DataGridView _gRet = Ui.Grid();
        private readonly DataGridView _gRes = Ui.Grid();
        private readonly Label _hello = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI", 18f, FontStyle.Bold),
            ForeColor = Ui.Slate,
            Left = 0,
            Top = 2
        };
        private readonly Label _date = new Label { AutoSize = true, ForeColor = Color.Gray, Left = 2, Top = 40 };
        private readonly Label _upd = new Label { AutoSize = true, ForeColor = Color.Gray, Top = 20 };
        private readonly Panel _head = new Panel { Dock = DockStyle.Fill };
        private readonly Label _tAlert = new Label();
        private readonly Label _tRet = new Label();
        private readonly Label _tRes = new Label();
        /// <summary>
        /// This is the Windows Forms timer, so each tick runs on the UI thread. It fires every 60
        /// 000 ms, which is one minute.
        /// </summary>
        private readonly Timer _timer = new Timer { Interval = 60000 };
        /// <summary>
        /// Holds the last data signatures of the charts. They start empty, and a real signature
        /// always contains "|", so the first LoadData always animates.
        /// </summary>
        private string _sigDonut = "", _sigBars = "";

        /// <summary>Tableau de bord : KPI opérationnels, états cliquables, camembert et histogramme animés.</summary>
        public DashboardPage() : base("Tableau de bord", false)
        {
            // Removes any controls added before this point so that root is the page's only child.
            Controls.Clear();
            AutoScroll = true;
            // Below 1000 × 720 the page shows scrollbars instead of squeezing the layout.
            AutoScrollMinSize = new Size(1000, 720);

            // Rows are a 66 px header and a 118 px KPI band; the remaining height is split 42 %
            // for the charts and 58 % for the tables.
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 4, BackColor = Ui.Bg };
            for (int i = 0; i < 3; i++) root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / 3f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 66f));     // en-tête
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 118));     // cartes KPI
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 42));       // graphiques
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 58));       // tableaux

            // The button calls LoadData directly, so unlike a timer tick its exceptions are not
            // swallowed.
            _refresh = Ui.Btn("Actualiser", LoadData, Ui.Primary, 120);
            _head.Controls.AddRange(new Control[] { _hello, _date, _upd, _refresh });
            // Keeps the button and the update label right-aligned whenever the header width
            // changes.
            _head.Resize += (_, _) => PlaceHeader();
            root.Controls.Add(_head, 0, 0);
            root.SetColumnSpan(_head, 3);

            // Une seule range : les 7 KPI se répartissent la largeur sans colonne vide (les états liés
            // voisinent : retard/rappels, CA/alertes).
            TableLayoutPanel kpi = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 7, RowCount = 1, BackColor = Ui.Bg, Margin = new Padding(0) };
            for (int i = 0; i < 7; i++) kpi.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / 7f));
            KpiCard[] cartes = { _kDispo, _kCours, _kAuj, _kRetard, _kRappel, _kCa, _kAlert };
            for (int i = 0; i < cartes.Length; i++)
            {
                cartes[i].Dock = DockStyle.Fill;
                // Each card gets a 12 px bottom gap; the last card gets no right gap so the row
                // ends flush with the charts below.
                cartes[i].Margin = new Padding(0, 0, i == cartes.Length - 1 ? 0 : 12, 12);
                kpi.Controls.Add(cartes[i], i, 0);
            }
            // Three cards (current, today's returns, late) all lead to the same "Contrats" page.
            _kDispo.Click += (_, _) => Go?.Invoke("Véhicules");
            _kCours.Click += (_, _) => Go?.Invoke("Contrats");
            _kAuj.Click += (_, _) => Go?.Invoke("Contrats");
            _kRetard.Click += (_, _) => Go?.Invoke("Contrats");
            _kCa.Click += (_, _) => Go?.Invoke("Factures");
            _kAlert.Click += (_, _) => Go?.Invoke("Alertes");
            _kRappel.Click += (_, _) => Go?.Invoke("Rappels");
            root.Controls.Add(kpi, 0, 1);
            root.SetColumnSpan(kpi, 3);

            // The donut takes column 0 and the bar chart spans columns 1–2; the right and bottom
            // margins form 12 px gutters.
            root.Controls.Add(Box("Occupation de la flotte", _donut, null, new Padding(0, 0, 12, 12)), 0, 2);
            Panel caBox = Box("Chiffre d'affaires — 6 derniers mois", _bars, null, new Padding(0, 0, 0, 12));
            root.Controls.Add(caBox, 1, 2);
            root.SetColumnSpan(caBox, 2);

            // Only the returns and departures grids get ColorEtat, because LoadData builds their
            // tables with an "État" column.
            AlerteService.Style(_gAlert);
            foreach (DataGridView g in new[] { _gRet, _gRes }) g.CellFormatting += ColorEtat;
            // Les 3 listes sont cliquables : l'alerte va à sa page, les retours/départs aux contrats/réservations.
            _gAlert.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Go?.Invoke("Alertes"); };
            _gRet.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Go?.Invoke("Contrats"); };
            _gRes.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Go?.Invoke("Réservations"); };
            Panel alerteBox = Box("Alertes", _gAlert, _tAlert, new Padding(0, 0, 12, 0));
            root.Controls.Add(alerteBox, 0, 3);
            root.SetColumnSpan(alerteBox, 2);

            // Stacks the returns and departures grids in the third column, each taking half its
            // height.
            TableLayoutPanel droite = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Ui.Bg, Margin = new Padding(0) };
            droite.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            droite.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            droite.Controls.Add(Box("Retours à suivre", _gRet, _tRet, new Padding(0, 0, 0, 12)), 0, 0);
            droite.Controls.Add(Box("Prochains départs (réservations)", _gRes, _tRes, new Padding(0)), 0, 1);
            root.Controls.Add(droite, 2, 3);

            Controls.Add(root);
            _timer.Tick += (_, _) =>
            {
                // Skips the refresh when the page is hidden, disposed, not on a form, or its form
                // is minimized.
                if (!Visible || IsDisposed || ParentForm == null || ParentForm.WindowState == FormWindowState.Minimized) return;
                // A failing refresh is ignored so that no error appears every minute; the next
                // tick tries again.
                try { LoadData(); } catch { /* rafraîchissement silencieux */ }
            };
            _timer.Start();
            LoadData();
            PlaceHeader();
        }

        protected override void Dispose(bool disposing)
        {
            // Disposing the timer stops further ticks that would call LoadData on disposed
            // controls.
            if (disposing) _timer.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Wraps content in a white card with a 30 px title bar. The optional count label sits at
        /// the right of the title bar. Content is added before the bar because docking lays out
        /// later-added controls first, so the bar claims its height before Fill takes the rest.
        /// </summary>
        private static Panel Box(string title, Control content, Label count, Padding margin)
        {
            Panel p = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(16, 12, 16, 12), Margin = margin };
            Panel top = new Panel { Dock = DockStyle.Top, Height = 30 };
            Label l = new Label { Text = title, Dock = DockStyle.Left, AutoSize = true, Font = new Font("Segoe UI", 11f, FontStyle.Bold), ForeColor = Ui.Slate };
            top.Controls.Add(l);
            if (count != null)
            {
                count.Dock = DockStyle.Right;
                count.AutoSize = true;
                count.ForeColor = Color.Gray;
                count.TextAlign = ContentAlignment.MiddleRight;
                top.Controls.Add(count);
            }
            content.Dock = DockStyle.Fill;
            p.Controls.Add(content);
            p.Controls.Add(top);
            return p;
        }

        private void PlaceHeader()
        {
            // Returns early while the button has not been created yet.
            if (_refresh == null) return;
            // Math.Max keeps both controls at a non-negative Left when the header is narrower than
            // the button. The update label sits 14 px to the left of the button.
            _refresh.Left = Math.Max(0, _head.Width - _refresh.Width);
            _refresh.Top = 10;
            _upd.Left = Math.Max(0, _refresh.Left - _upd.Width - 14);
        }

        // Colonne « État » des listes : retard en rouge, aujourd'hui en orange, sinon couleur principale.
        private static void ColorEtat(object s, DataGridViewCellFormattingEventArgs e)
        {
            DataGridView g = (DataGridView)s;
            // Only string values in data cells are styled; header cells and non-string values are
            // left alone.
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || !(e.Value is string etat)) return;
            // Matches on the header text, so the column must be titled exactly "État", as in the
            // tables built by LoadData.
            if (g.Columns[e.ColumnIndex].HeaderText != "État") return;
            e.CellStyle.Font = Bold;
            // For example, "En retard (3 j)" contains "retard" and turns red, "Aujourd'hui" turns
            // orange, and "Demain" or "Dans 2 j" keep the primary colour.
            e.CellStyle.ForeColor = etat.Contains("retard") ? Ui.Danger
                : etat == "Aujourd'hui" ? Color.DarkOrange : Ui.Primary;
        }

        /// <summary>
        /// For example, 2 500 000 becomes "2.5 M DA" with the culture's decimal sign, and 45 300 is
        /// written with N0 group separators and no decimals. Negative amounts always take the N0
        /// branch.
        /// </summary>
        private static string Montant(decimal v) => v >= 1000000 ? (v / 1000000).ToString("0.##") + " M DA" : v.ToString("N0") + " DA";

        // « Aujourd'hui » / « Demain » / « Dans n j » / « En retard (n j) »
        private static string JourRel(DateTime d)
        {
            // Compares calendar dates only. A return due yesterday at 23:00 gives j = -1 and "En
            // retard (1 j)", while one due today at 08:00 still reads "Aujourd'hui" after 08:00.
            int j = (d.Date - DateTime.Today).Days;
            return j == 0 ? "Aujourd'hui" : j == 1 ? "Demain" : j < 0 ? $"En retard ({-j} j)" : $"Dans {j} j";
        }

        /// <summary>Rafraîchit les indicateurs, les graphiques animés et les alertes/retours/départs du tableau de bord.</summary>
        public override void LoadData()
        {
            DateTime now = DateTime.Now;
            string today = Db.S(now);
            System.Globalization.CultureInfo cul = Lang.Culture;
            int h = now.Hour;
            // Hours 0–11 give "Bonjour", 12–17 give "Bon après-midi", and 18 onward give
            // "Bonsoir".
            _hello.Text = (h < 12 ? "Bonjour" : h < 18 ? "Bon après-midi" : "Bonsoir") + ", " + Session.User.Nom;
            string jour = now.ToString("dddd d MMMM yyyy", cul);
            // Capitalises the first letter because some cultures write day names in lowercase.
            _date.Text = char.ToUpper(jour[0]) + jour.Substring(1);
            _upd.Text = "Mis à jour à " + now.ToString("HH:mm:ss");
            PlaceHeader();

            // Statuses missing from the grouped result count as 0. Statuses outside the four below
            // are left out of total.
            List<DashStat> st = Db.Q<DashStat>("SELECT Statut, COUNT(*) AS N FROM Vehicule GROUP BY Statut");
            int dispo = st.Find(x => x.Statut == "Disponible")?.N ?? 0;
            int loue = st.Find(x => x.Statut == "Loue")?.N ?? 0;
            int maint = st.Find(x => x.Statut == "Maintenance")?.N ?? 0;
            int hs = st.Find(x => x.Statut == "Hors service")?.N ?? 0;
            int total = dispo + loue + maint + hs;
            // Out-of-service vehicles are excluded from the base. For 6 rented out of 20 with 4
            // out of service, 100 × 6 / 16 = 37.5, and Math.Round gives 38. Math.Max(1, …) avoids
            // division by zero on an empty or fully out-of-service fleet.
            int occupation = (int)Math.Round(100.0 * loue / Math.Max(1, total - hs));

            _donut.Segments = new List<(string, int, Color)>
            {
                ("Disponibles", dispo, Ui.Success), ("Loués", loue, Ui.Primary),
                ("Maintenance", maint, Color.DarkOrange), ("Hors service", hs, Color.FromArgb(148, 163, 184))
            };
            _donut.CenterValue = occupation + " %";
            _donut.CenterCaption = "d'occupation";
            // L'animation ne rejoue que si les données ont changé.
            string sigD = dispo + "|" + loue + "|" + maint + "|" + hs;
            if (sigD != _sigDonut) { _sigDonut = sigD; _donut.Animate(); } else _donut.Invalidate();

            int cours = Db.Scalar<int>("SELECT COUNT(*) FROM Contrat WHERE Statut='EnCours'");
            // Counts only contracts due later today, from now on; ones already past their due time
            // fall into the late count below.
            int retoursAuj = Db.Scalar<int>("SELECT COUNT(*) FROM Contrat WHERE Statut='EnCours' AND date(DateRetourPrevue)=date(@now) AND DateRetourPrevue >= @now", new { now = today });
            int retard = Db.Scalar<int>("SELECT COUNT(*) FROM Contrat WHERE Statut='EnCours' AND DateRetourPrevue < @now", new { now = today });

            // CA des 6 derniers mois (ce mois-ci + 5 précédents), sur les factures hors timbre, en une seule requête.
            DateTime startMonth = new DateTime(now.Year, now.Month, 1);
            // Starts on the first day of the month five months back: in March the series runs from
            // October to March.
            DateTime debutSerie = startMonth.AddMonths(-5);
            // Revenue per month excludes the stamp duty (TimbreFiscal), grouped by its "YYYY-MM"
            // key.
            List<DashMois> rows = Db.Q<DashMois>("SELECT strftime('%Y-%m', DateFacture) AS Mois, COALESCE(SUM(TotalTTC - TimbreFiscal),0) AS Total FROM Facture WHERE date(DateFacture) >= date(@d) GROUP BY 1", new { d = Db.S(debutSerie) });
            List<(string, decimal)> points = new List<(string, decimal)>();
            // Months without invoices get 0, so the chart always has six points. The key uses the
            // invariant culture to match strftime, and the label uses the display culture's short
            // month name.
            for (int m = 0; m < 6; m++)
            {
                DateTime mo = debutSerie.AddMonths(m);
                string key = mo.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);
                decimal val = (decimal)(rows.Find(r => r.Mois == key)?.Total ?? 0);
                points.Add((mo.ToString("MMM", cul), val));
            }
            _bars.Items = points;
            string sigB = string.Join("|", points.Select(x => x.Item2));
            if (sigB != _sigBars) { _sigBars = sigB; _bars.Animate(); } else _bars.Invalidate();

            // CA du mois en cours vs mois précédent.
            decimal ca = points[5].Item2;
            decimal caPrev = points[4].Item2;

            List<Alerte> toutes = AlerteService.Toutes().OrderBy(a => a.Ordre).ToList();
            // Counts every alert whose level is not "Info"; the critical count is a subset of it.
            int nonBlocking = toutes.Count(a => a.Niveau != "Info");
            int critiques = toutes.Count(a => a.Niveau == "Critique");
            // The grid shows the first 15 alerts by Ordre, while the count label shows the full
            // total.
            Ui.Bind(_gAlert, AlerteService.ToTable(toutes.Take(15)));
            _tAlert.Text = toutes.Count == 0 ? "Aucune alerte" : $"{toutes.Count} au total";

            // Takes the 8 in-progress contracts with the earliest due dates, so overdue ones come
            // first.
            List<DashRetour> prochainsRetours = Db.Q<DashRetour>(@"SELECT TRIM(cl.Nom || ' ' || COALESCE(cl.Prenom,'')) AS Client, v.Marque || ' ' || v.Modele AS Vehicule,
                                             v.Immatriculation AS Plaque, c.DateRetourPrevue AS Retour
                                      FROM Contrat c JOIN Client cl ON cl.Id = c.ClientId JOIN Vehicule v ON v.Id = c.VehiculeId
                                      WHERE c.Statut='EnCours' ORDER BY c.DateRetourPrevue LIMIT 8");
            DataTable dRet = new DataTable();
            foreach (string col in new[] { "Retour", "Véhicule", "Client", "État" }) dRet.Columns.Add(col, typeof(string));
            // The Véhicule column receives the plate number.
            foreach (DashRetour x in prochainsRetours) dRet.Rows.Add(x.Retour.ToString("dd/MM HH:mm"), x.Plaque, x.Client, JourRel(x.Retour));
            Ui.Bind(_gRet, dRet);
            _tRet.Text = $"{cours} en cours";

            List<DashResa> prochainsDeparts = Db.Q<DashResa>(@"SELECT TRIM(cl.Nom || ' ' || COALESCE(cl.Prenom,'')) AS Client, v.Marque || ' ' || v.Modele AS Vehicule, r.DateDebut AS Debut
                                   FROM Reservation r JOIN Client cl ON cl.Id = r.ClientId JOIN Vehicule v ON v.Id = r.VehiculeId
                                   WHERE r.Statut='Confirmee' AND date(r.DateDebut) >= date(@now) ORDER BY r.DateDebut LIMIT 8", new { now = today });
            DataTable dRes = new DataTable();
            foreach (string col in new[] { "Départ", "Véhicule", "Client", "État" }) dRes.Columns.Add(col, typeof(string));
            foreach (DashResa x in prochainsDeparts) dRes.Rows.Add(x.Debut.ToString("dd/MM HH:mm"), x.Vehicule, x.Client, JourRel(x.Debut));
            Ui.Bind(_gRes, dRes);
            _tRes.Text = prochainsDeparts.Count == 0 ? "Aucune" : $"{prochainsDeparts.Count} à venir";

            // Rappels à envoyer : ceux qui n'ont pas déjà été envoyés aujourd'hui.
            Dictionary<string, DateTime> logs = MessageService.Derniers();
            // A reminder stays pending unless the log for its "Type|RefId" key is dated today; one
            // last sent yesterday counts again.
            List<RappelItem> rappels = MessageService.Charger().Where(x => !logs.TryGetValue(x.Type + "|" + x.RefId, out DateTime d) || d.Date != DateTime.Today).ToList();
            int rappelsRetard = rappels.Count(x => x.Type == "Retard");
            // Green when nothing is pending, red when any reminder is of type Retard, and orange
            // otherwise.
            _kRappel.Set(rappels.Count.ToString(), rappels.Count == 0 ? "Aucun rappel en attente" : rappelsRetard > 0 ? $"dont {rappelsRetard} retard(s)" : "WhatsApp / SMS",
                rappels.Count == 0 ? Ui.Success : rappelsRetard > 0 ? Ui.Danger : Color.DarkOrange, rappelsRetard > 0 ? Ui.Danger : Color.Gray);

            // Shows available over total, for example "12 / 20".
            _kDispo.Set(dispo + " / " + total, loue + " loués · " + maint + " en maintenance", Ui.Success);
            _kCours.Set(cours.ToString(), "Occupation " + occupation + " %", Ui.Primary);
            _kAuj.Set(retoursAuj.ToString(), retoursAuj == 0 ? "Aucun retour prévu" : "à réceptionner", Color.FromArgb(79, 70, 229));
            _kRetard.Set(retard.ToString(), retard == 0 ? "Aucun retard" : "contrats à relancer", retard == 0 ? Ui.Success : Ui.Danger, retard == 0 ? Ui.Success : Ui.Danger);
            string comp; Color compCol;
            // For ca 110 000 against 100 000, v is 10, giving "▲ +10 %" in green. A drop gives "▼
            // -8 %" because ToString keeps the minus sign, and v = 0 counts as a rise. When the
            // previous month is 0, a fixed grey text is shown.
            if (caPrev > 0) { decimal v = (ca - caPrev) / caPrev * 100; comp = (v >= 0 ? "▲ +" : "▼ ") + v.ToString("0") + " % vs mois précédent"; compCol = v >= 0 ? Ui.Success : Ui.Danger; }
            else { comp = "Mois précédent : " + 0; compCol = Color.Gray; }
            _kCa.Set(Montant(ca), comp, Ui.Success, compCol);
            _kAlert.Set(nonBlocking.ToString(), critiques > 0 ? $"dont {critiques} critique(s)" : (nonBlocking == 0 ? "Tout est en ordre" : "à surveiller"),
                nonBlocking == 0 ? Ui.Success : critiques > 0 ? Ui.Danger : Color.DarkOrange, critiques > 0 ? Ui.Danger : Color.Gray);
        }

        /// <summary>
        /// One shared font is reused by every formatted cell instead of a new one being created per
        /// cell.
        /// </summary>
        private static readonly Font Bold = new Font("Segoe UI", 9.5f, FontStyle.Bold);
    }
}
