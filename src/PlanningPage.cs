/*
 * Shows a vehicle-by-day planning grid with a filter bar above it. LoadData reads every vehicle,
 * then the rental contracts, confirmed reservations and maintenance dates that touch the displayed
 * window, and turns them into bars keyed by row index. It then drops hidden bar kinds and filters
 * rows by search text, status, brand and occupancy. The surviving bars are renumbered before both
 * lists are handed to the planning control. Navigation buttons, combos, the search box and kind
 * toggles all change state and call LoadData again, and the _loading flag keeps programmatic
 * control changes from starting nested reloads. Double-clicks on bars or empty slots open the
 * contract or inspection flows and reload afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Guna.UI2.WinForms;

namespace MelreRia
{
    /// <summary>Planning visuel des véhicules + barre de filtres.</summary>
    public class PlanningPage : PageBase
    {
        /// <summary>
        /// Holds the visible window (Start, Days) that LoadData reads to build its date range and
        /// that the navigation buttons move.
        /// </summary>
        readonly PlanningControl _plan = new() { Dock = DockStyle.Fill };

        /// <summary>
        /// Top-docked strip; wrapping lets the search box, combos, toggles, counter and reset
        /// button flow onto several lines in a narrow window.
        /// </summary>
        readonly FlowLayoutPanel _filters = new()
        {
            Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true, Padding = new Padding(0, 0, 0, 6)
        };
        readonly Guna2TextBox _q = new()
        {
            PlaceholderText = "Rechercher un véhicule…", Width = 230, Height = 34, BorderRadius = 6,
            Margin = new Padding(0, 2, 12, 0)
        };
        /// <summary>
        /// Index 0 of each combo is the "all" entry, so LoadData treats SelectedIndex &gt; 0 as an
        /// active filter.
        /// </summary>
        readonly ComboBox _cbStatut = Combo(150), _cbMarque = Combo(150), _cbOcc = Combo(190);
        /// <summary>
        /// Shows "shown / total" vehicle counts after each load.
        /// </summary>
        readonly Label _nb = new() { AutoSize = true, ForeColor = System.Drawing.Color.Gray, Margin = new Padding(4, 10, 12, 0) };
        // Types de barres actuellement masqués par l'utilisateur
        readonly HashSet<string> _hidden = new();
        /// <summary>
        /// One repaint callback per kind toggle, so ResetFilters can redraw every toggle after
        /// clearing _hidden.
        /// </summary>
        readonly List<Action> _repaintToggles = new();
        /// <summary>
        /// Assigned in BuildFilters and made visible by LoadData only while some filter differs
        /// from its default.
        /// </summary>
        Guna2Button _reset = null!;
        /// <summary>
        /// True while the code itself changes filter controls, so their change handlers skip
        /// LoadData. Without it, FillCombo setting SelectedIndex inside LoadData would re-enter
        /// LoadData, and a reset would reload once per control.
        /// </summary>
        bool _loading;

        static readonly System.Drawing.Font FToggleOn = new("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
        static readonly System.Drawing.Font FToggleOff = new("Segoe UI", 9F, System.Drawing.FontStyle.Strikeout);

        /// <summary>
        /// A drop-down list only accepts its listed items, which keeps the selected text equal to a
        /// real status or brand for the exact comparisons in LoadData.
        /// </summary>
        static ComboBox Combo(int w) => new()
        {
            DropDownStyle = ComboBoxStyle.DropDownList, Width = w, Margin = new Padding(0, 6, 12, 0)
        };

        public PlanningPage() : base("Planning des véhicules", false)
        {
            // The inherited grid is hidden; the planning control fills the page in its place.
            Grid.Visible = false;
            Controls.Add(_plan);
            _plan.BringToFront();                       // sous le titre, au-dessus de Grid
            Bar.AutoSize = true;
            Bar.AutoSizeMode = AutoSizeMode.GrowAndShrink;

            // The arrows move the window by half its length, at least one day: 30 days shifts 15,
            // and 14 days shifts 7.
            AddBtn("◀", () => { _plan.Shift(-Math.Max(1, _plan.Days / 2)); LoadData(); }, Ui.Slate, 50);
            AddBtn("Aujourd'hui", () => { _plan.GoToday(); LoadData(); }, Ui.Slate, 110);
            AddBtn("▶", () => { _plan.Shift(Math.Max(1, _plan.Days / 2)); LoadData(); }, Ui.Slate, 50);
            AddBtn("14 jours", () => { _plan.Days = 14; LoadData(); }, null, 100);
            AddBtn("30 jours", () => { _plan.Days = 30; LoadData(); }, null, 100);
            // The page reloads only when the contract dialog reports that something was saved.
            AddBtn("Nouveau contrat", () => { if (ContratUi.Nouveau()) LoadData(); }, Ui.Success, 150);
            AddLabel("Double-clic : contrat → état des lieux | réservation → contrat | case libre → nouveau contrat");
            // The filters must exist before the first LoadData, which reads the combos, _q, _nb
            // and _reset.
            BuildFilters();

            _plan.BarActivated += OnBar;
            _plan.SlotActivated += OnSlot;
            LoadData();
        }

        void BuildFilters()
        {
            _q.BorderColor = Ui.Line;
            _q.FocusedState.BorderColor = Ui.Primary;
            _q.IconLeft = Icons.Get("search", System.Drawing.Color.FromArgb(148, 163, 184), 20);
            _q.IconLeftSize = new System.Drawing.Size(18, 18);
            // The planning reloads on every keystroke unless the text is being cleared by
            // ResetFilters.
            _q.TextChanged += (_, _) => { if (!_loading) LoadData(); };

            _cbStatut.Items.Add("Tous les statuts");
            _cbMarque.Items.Add("Toutes les marques");
            _cbOcc.Items.AddRange(new object[] { "Tous les véhicules", "Occupés sur la période", "Libres sur la période" });
            foreach (var cb in new[] { _cbStatut, _cbMarque, _cbOcc })
            {
                // The initial index is set before the handler is attached, so building the combos
                // triggers no load.
                cb.SelectedIndex = 0;
                cb.SelectedIndexChanged += (_, _) => { if (!_loading) LoadData(); };
            }

            _filters.Controls.Add(_q);
            _filters.Controls.Add(_cbStatut);
            _filters.Controls.Add(_cbMarque);
            _filters.Controls.Add(_cbOcc);
            _filters.Controls.Add(new Label { Text = "Afficher :", AutoSize = true, ForeColor = System.Drawing.Color.Gray, Margin = new Padding(8, 10, 6, 0) });
            Toggle("En cours", Ui.Primary, "Contrat");
            Toggle("Retard", Ui.Danger, "Retard");
            Toggle("Réservation", System.Drawing.Color.FromArgb(245, 158, 11), "Reservation");
            Toggle("Terminé", System.Drawing.Color.FromArgb(148, 163, 184), "Termine");
            Toggle("Maintenance", Ui.Muted, "Maintenance");
            _filters.Controls.Add(_nb);
            _reset = Ui.Btn("Réinitialiser", ResetFilters, System.Drawing.Color.FromArgb(71, 85, 105), 110);
            _reset.Height = 30;
            _reset.Margin = new Padding(0, 3, 0, 0);
            _reset.Visible = false;
            _filters.Controls.Add(_reset);
            Controls.Add(_filters);
            // Gives the filter strip the z-order position held by Bar, which decides how the two
            // top-docked panels stack.
            Controls.SetChildIndex(_filters, Controls.GetChildIndex(Bar));
        }

        /// <summary>
        /// Adds a clickable label for one bar kind. A click removes the kind from _hidden, or adds
        /// it when Remove finds nothing, then repaints and reloads. A hidden kind shows an empty
        /// square, grey colour and struck-out font.
        /// </summary>
        void Toggle(string text, System.Drawing.Color c, string kind)
        {
            var l = new Label { AutoSize = true, Cursor = Cursors.Hand, Margin = new Padding(0, 10, 12, 0) };
            l.Click += (_, _) => { if (!_hidden.Remove(kind)) _hidden.Add(kind); paint(); LoadData(); };
            void paint()
            {
                bool off = _hidden.Contains(kind);
                l.Text = (off ? "□ " : "■ ") + text;             // case cochée = visible
                l.ForeColor = off ? System.Drawing.Color.FromArgb(148, 163, 184) : c;
                l.Font = off ? FToggleOff : FToggleOn;
            }
            _repaintToggles.Add(paint);
            paint();
            _filters.Controls.Add(l);
        }

        /// <summary>
        /// With _loading set, clearing the text and combos fires no reloads; a single LoadData runs
        /// once everything, including the toggle labels, is back to default.
        /// </summary>
        void ResetFilters()
        {
            _loading = true;
            _q.Text = "";
            _cbStatut.SelectedIndex = 0;
            _cbMarque.SelectedIndex = 0;
            _cbOcc.SelectedIndex = 0;
            _hidden.Clear();
            foreach (var p in _repaintToggles) p();
            _loading = false;
            LoadData();
        }

        /// <summary>
        /// Remembers the current choice by its text, or none when "all" is selected. The list is
        /// rebuilt from the distinct, non-blank, sorted values, and that text is reselected if it
        /// still exists. Otherwise the combo falls back to index 0, so a brand no longer present in
        /// the fleet silently resets the filter to "all".
        /// </summary>
        static void FillCombo(ComboBox cb, string all, IEnumerable<string> values)
        {
            string keep = cb.SelectedIndex > 0 ? Convert.ToString(cb.SelectedItem)! : "";
            cb.Items.Clear();
            cb.Items.Add(all);
            foreach (var v in values.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().OrderBy(x => x))
                cb.Items.Add(v);
            int i = keep.Length == 0 ? -1 : cb.Items.IndexOf(keep);
            cb.SelectedIndex = i >= 0 ? i : 0;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Ctrl+F jumps to the search box; returning true marks the key as handled.
            if (keyData == (Keys.F | Keys.Control)) { _q.Focus(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        public override void LoadData()
        {
            // The window is [start, end): with Start on the 10th and Days = 14, end is midnight on
            // the 24th.
            var start = _plan.Start.Date;
            var end = start.AddDays(_plan.Days);
            // One "now" value is shared by the SQL and the late-bar logic, so both agree on what
            // counts as overdue.
            var now = DateTime.Now;
            var period = new
            {
                debut = Db.S(start), fin = Db.S(end),
                // les contrats en cours dépassent leur retour prévu : on les étire jusqu'à maintenant
                now = Db.S(now)
            };

            // ligne = un véhicule
            var vehs = Db.Q<Vehicule>("SELECT * FROM Vehicule ORDER BY Marque, Modele");
            // Refilling the combos changes SelectedIndex, so _loading suppresses their handlers
            // during the refill.
            _loading = true;
            FillCombo(_cbStatut, "Tous les statuts", vehs.Select(v => v.Statut));
            FillCombo(_cbMarque, "Toutes les marques", vehs.Select(v => v.Marque));
            _loading = false;

            // rows stays in the same order as vehs; rowOf maps a vehicle Id to its row index for
            // placing bars.
            var rows = vehs.Select(v => new PlanRow { VehiculeId = v.Id, Libelle = v.Libelle, Statut = v.Statut }).ToList();
            var rowOf = new Dictionary<int, int>();
            for (int i = 0; i < rows.Count; i++) rowOf[rows[i].VehiculeId] = i;

            var bars = new List<PlanBar>();

            // Contrats de location (en cours / terminés)
            foreach (var c in Db.Q<ContratRow>(@"SELECT ct.*, cl.Nom || ' ' || COALESCE(cl.Prenom,'') AS ClientNom,
            v.Marque || ' ' || v.Modele || ' - ' || v.Immatriculation AS VehiculeLibelle
            FROM Contrat ct JOIN Client cl ON cl.Id = ct.ClientId JOIN Vehicule v ON v.Id = ct.VehiculeId
            WHERE ct.Statut <> 'Annule' AND ct.DateDepart < @fin
              AND (CASE WHEN ct.Statut = 'EnCours' THEN MAX(ct.DateRetourPrevue, @now)
                        ELSE COALESCE(ct.DateRetourReelle, ct.DateRetourPrevue) END) > @debut", period))
            {
                // The query keeps uncancelled contracts that start before the window end and whose
                // effective end comes after the window start. That end is the later of the planned
                // return and now for EnCours contracts, otherwise the actual or planned return.
                // Vehicles missing from rowOf are skipped.
                if (!rowOf.TryGetValue(c.VehiculeId, out int r)) continue;
                string who = c.ClientNom.Trim();
                // An ongoing contract draws its planned span as Contrat. When the planned return
                // is already past, a second Retard bar runs from that return to now on the same
                // row: a 10:00 return checked at 16:00 gives a 6-hour bar tipped "Retard de 6 h".
                if (c.Statut == "EnCours")
                {
                    bars.Add(new PlanBar
                    {
                        Row = r, From = c.DateDepart, To = c.DateRetourPrevue, Kind = "Contrat",
                        Id = c.Id, Label = who,
                        Tip = $"{c.Numero} - {who}\n{c.DateDepart:dd/MM HH:mm} → {c.DateRetourPrevue:dd/MM HH:mm}"
                    });
                    // partie dépassée au-delà de la date de retour prévue : retard
                    if (c.DateRetourPrevue < now)
                        bars.Add(new PlanBar
                        {
                            Row = r, From = c.DateRetourPrevue, To = now, Kind = "Retard",
                            Id = c.Id, Label = "Retard",
                            Tip = $"{c.Numero} - {who}\nRetard de {(now - c.DateRetourPrevue).TotalHours:N0} h"
                        });
                }
                else
                {
                    // A finished contract ends at its actual return when one is recorded,
                    // otherwise at the planned return.
                    DateTime fin = c.DateRetourReelle ?? c.DateRetourPrevue;
                    bars.Add(new PlanBar
                    {
                        Row = r, From = c.DateDepart, To = fin, Kind = "Termine",
                        Id = c.Id, Label = who,
                        Tip = $"{c.Numero} - {who} (terminé)\n{c.DateDepart:dd/MM HH:mm} → {fin:dd/MM HH:mm}"
                    });
                }
            }

            // Réservations confirmées
            foreach (var rv in Db.Q<PlanResRow>(@"SELECT r.Id, r.VehiculeId, r.DateDebut, r.DateFin, cl.Nom || ' ' || COALESCE(cl.Prenom,'') AS ClientNom
            FROM Reservation r JOIN Client cl ON cl.Id = r.ClientId
            WHERE r.Statut = 'Confirmee' AND r.DateDebut < @fin AND r.DateFin > @debut", period))
            {
                // Strict inequalities in the query drop a reservation that ends exactly at the
                // window start or begins exactly at its end.
                if (!rowOf.TryGetValue(rv.VehiculeId, out int r)) continue;
                string who = rv.ClientNom.Trim();
                bars.Add(new PlanBar
                {
                    Row = r, From = rv.DateDebut, To = rv.DateFin, Kind = "Reservation",
                    Id = rv.Id, Label = who,
                    Tip = $"Réservation - {who}\n{rv.DateDebut:dd/MM HH:mm} → {rv.DateFin:dd/MM HH:mm}"
                });
            }

            // Maintenances (intervention programmée sur le véhicule)
            foreach (var mn in Db.Q<PlanMaintRow>(@"SELECT VehiculeId, DateIntervention, Type FROM Maintenance
            WHERE date(DateIntervention) >= date(@debut) AND date(DateIntervention) < date(@fin)", period))
            {
                // Maintenance is matched by calendar day inside the window and drawn as a full day
                // from midnight to the next midnight. Id stays unset, and OnBar ignores this kind.
                if (!rowOf.TryGetValue(mn.VehiculeId, out int r)) continue;
                bars.Add(new PlanBar
                {
                    Row = r,
                    From = mn.DateIntervention.Date,
                    To = mn.DateIntervention.Date.AddDays(1),
                    Kind = "Maintenance",
                    Label = mn.Type,
                    Tip = "Maintenance : " + mn.Type + " (" + mn.DateIntervention.ToString("dd/MM/yyyy") + ")"
                });
            }

            // Hidden kinds are removed before busyRows is built, so the occupancy filter counts
            // only the bar kinds currently shown.
            var visibleBars = bars.Where(b => !_hidden.Contains(b.Kind)).ToList();

            // --- ATTENTION : les filtres sont appliqués APRÈS calcul des barres,
            //     car les barres utilisent des index de ligne (rowOf).
            var busyRows = new HashSet<int>(visibleBars.Select(b => b.Row));
            // The search matches anywhere in the label, ignoring case and accents, so an "e" typed
            // by the user also matches "é".
            string q = _q.Text.Trim();
            var cmp = CultureInfo.CurrentCulture.CompareInfo;
            string? statut = _cbStatut.SelectedIndex > 0 ? Convert.ToString(_cbStatut.SelectedItem) : null;
            string? marque = _cbMarque.SelectedIndex > 0 ? Convert.ToString(_cbMarque.SelectedItem) : null;

            // For example, rows 0 to 4 with rows 1 and 3 filtered out give {0→0, 2→1, 4→2}.
            var kept = new Dictionary<int, int>();                 // index original -> index affiché
            var newRows = new List<PlanRow>();
            for (int i = 0; i < rows.Count; i++)
            {
                // vehs[i] and rows[i] describe the same vehicle because rows was projected from
                // vehs in order.
                var v = vehs[i];
                if (q.Length > 0 && cmp.IndexOf(v.Libelle ?? "", q, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) < 0) continue;
                if (statut != null && v.Statut != statut) continue;
                if (marque != null && v.Marque != marque) continue;
                // Choice 1 keeps only rows with at least one visible bar in the window; choice 2
                // keeps only rows with none.
                if (_cbOcc.SelectedIndex == 1 && !busyRows.Contains(i)) continue;
                if (_cbOcc.SelectedIndex == 2 && busyRows.Contains(i)) continue;
                kept[i] = newRows.Count;
                newRows.Add(rows[i]);
            }
            var newBars = new List<PlanBar>();
            foreach (var b in visibleBars)
            {
                // Bars on filtered-out rows are dropped and the rest are moved to their display
                // row. Mutating Row in place is harmless because the bars are rebuilt on every
                // load.
                if (kept.TryGetValue(b.Row, out int nr))
                {
                    b.Row = nr;
                    newBars.Add(b);
                }
            }

            _nb.Text = $"{newRows.Count} / {rows.Count} véhicules";
            bool any = q.Length > 0 || statut != null || marque != null || _cbOcc.SelectedIndex > 0 || _hidden.Count > 0;
            _reset.Visible = any;
            // The message distinguishes an empty fleet from a fleet hidden entirely by filters.
            _plan.EmptyMessage = rows.Count == 0 ? "Aucun véhicule enregistré"
                                                 : "Aucun véhicule ne correspond aux filtres";
            _plan.SetData(newRows, newBars);
            _plan.Invalidate();
        }

        void OnBar(PlanBar b)
        {
            // A reservation bar's Id is the reservation's; after confirmation it is passed to
            // ContratUi.Nouveau, and the page reloads only when a contract results.
            if (b.Kind == "Reservation")
            {
                if (Ui.Ask("Convertir cette réservation en contrat de location ?"))
                    if (ContratUi.Nouveau(b.Id)) LoadData();
                return;
            }
            // Contract, late and finished bars carry the contract Id and open its inspection form.
            // The page reloads afterwards whatever the form returns.
            if (b.Kind == "Contrat" || b.Kind == "Retard" || b.Kind == "Termine")
            {
                EtatLieuxForm.Ouvrir(b.Id);
                LoadData();
                return;
            }
        }

        void OnSlot(PlanRow row, DateTime date)
        {
            // Aujourd'hui : l'heure courante (pour que les contrats du jour démarrent maintenant)
            var now = DateTime.Now;
            // A slot today starts at the current time truncated to the minute; any other day
            // starts at 09:00 on that date, so a slot two days ahead gives that day at 9:00.
            var dep = date.Date == now.Date
                ? new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0)
                : date.Date.AddHours(9);
            if (ContratUi.Nouveau(vehicule: row.VehiculeId, depart: dep)) LoadData();
        }
    }
}
