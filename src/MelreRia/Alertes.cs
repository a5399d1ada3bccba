/*
 * Builds the alert list from several database reads: rentals that are late or due back today,
 * vehicle document expiry, oil-change thresholds, licence expiry for clients with an ongoing
 * rental, deposits still held on finished contracts, and confirmed reservations that are near or
 * past their dates. Every check appends to one local list, and the nested helper Doc shares the
 * same reference day and notice window with them. The result is sorted by Ordre, then by due date.
 * ToTable turns alerts into string rows, and Style colours the grid column whose header text is
 * the "Niveau" name that ToTable creates.
 */
using System.Data;
using System.Linq;

namespace MelreRia;

public static class AlerteService
{
    public static List<Alerte> Toutes()
    {
        // Both clocks are read once, so every check in this call compares against the same instant
        // and the same calendar day.
        var now = DateTime.Now; var today = DateTime.Today;
        // Notice window in days: an expiry date this many days ahead or fewer produces an alert.
        int preavis = Settings.AlerteJours;
        var l = new List<Alerte>();

        // Skips a missing date, then counts whole days from today. For example, with a 30-day
        // window, a date 5 days ahead gives Critique "Expire dans 5 j", 20 days ahead gives
        // Attention, 3 days past gives j = -3, Critique, "Expiré depuis 3 j", and 40 days ahead
        // gives nothing.
        void Doc(Vehicule v, string cat, DateTime? d)
        {
            if (!d.HasValue) return;
            int j = (d.Value.Date - today).Days;
            if (j > preavis) return;
            l.Add(new Alerte
            {
                Niveau = j <= 7 ? "Critique" : "Attention",
                Categorie = cat,
                Element = v.Libelle,
                Echeance = d.Value.Date,
                Detail = j < 0 ? $"Expiré depuis {-j} j" : j == 0 ? "Expire aujourd'hui" : $"Expire dans {j} j"
            });
        }

        // Locations en cours : retard / retour prévu
        foreach (var r in Db.Q<ContratRow>(@"SELECT ct.*, cl.Nom || ' ' || COALESCE(cl.Prenom,'') AS ClientNom,
            v.Marque || ' ' || v.Modele || ' - ' || v.Immatriculation AS VehiculeLibelle
            FROM Contrat ct JOIN Client cl ON cl.Id = ct.ClientId JOIN Vehicule v ON v.Id = ct.VehiculeId
            WHERE ct.Statut = 'EnCours'"))
        {
            string el = $"{r.Numero} - {r.ClientNom.Trim()} ({r.VehiculeLibelle})";
            // Compares the full date and time, so a return due at 09:00 today is already late at
            // 10:00. Only a later time today reaches the Info branch.
            if (r.DateRetourPrevue < now)
            {
                // Example: 1 day 5 hours late gives TotalDays 1.2, truncated to 1, and Hours 5, so
                // the text reads "1 j 5 h de retard".
                var ret = now - r.DateRetourPrevue;
                l.Add(new Alerte { Niveau = "Critique", Categorie = "Retard de retour", Element = el,
                    Echeance = r.DateRetourPrevue, Detail = $"{(int)ret.TotalDays} j {ret.Hours} h de retard" });
            }
            else if (r.DateRetourPrevue.Date == today)
                l.Add(new Alerte { Niveau = "Info", Categorie = "Retour prévu aujourd'hui", Element = el,
                    Echeance = r.DateRetourPrevue, Detail = "Retour attendu à " + r.DateRetourPrevue.ToString("HH:mm") });
        }

        // Out-of-service vehicles are excluded from both the document and the oil-change checks,
        // and this single result is reused by both loops.
        var actifs = Db.Q<Vehicule>("SELECT * FROM Vehicule WHERE Statut <> 'Hors service'");

        // Documents
        foreach (var v in actifs)
        {
            Doc(v, "Assurance", v.AssuranceExpireLe);
            Doc(v, "Contrôle technique", v.ControleTechniqueExpireLe);
            Doc(v, "Vignette", v.VignetteExpireLe);
        }

        // Vidange
        var dernV = Db.Q<VidangeRow>(@"SELECT VehiculeId, MAX(Kilometrage) AS Km, MAX(DateIntervention) AS DateVidange
                                     FROM Maintenance WHERE Type LIKE 'Vidange%' GROUP BY VehiculeId")
                      .ToDictionary(x => x.VehiculeId);
        foreach (var v in actifs)
        {
            // Vehicles with no recorded oil change are skipped entirely, so they never get a
            // mileage or an age alert.
            if (!dernV.TryGetValue(v.Id, out var dv)) continue; // aucune vidange enregistrée : rien à calculer
            bool alerteKm = false;
            if (dv.Km is int km)
            {
                // Example with a 10,000 km threshold and the last change at 50,000: at 61,000 the
                // gap of 11,000 gives Critique "Dépassée de 1 000 km". At 59,200 the gap of 9,200
                // passes the 90% mark of 9,000 and gives Attention "~800 km".
                int ecartK = v.Kilometrage - km, seuilK = Settings.VidangeKm;
                if (ecartK >= seuilK)
                {
                    alerteKm = true;
                    l.Add(new Alerte { Niveau = "Critique", Categorie = "Vidange", Element = v.Libelle,
                        Detail = $"Dépassée de {ecartK - seuilK:N0} km (dernière à {km:N0} km)" });
                }
                else if (ecartK >= seuilK * 0.9)
                {
                    alerteKm = true;
                    l.Add(new Alerte { Niveau = "Attention", Categorie = "Vidange", Element = v.Libelle,
                        Detail = $"À prévoir dans ~{seuilK - ecartK:N0} km" });
                }
            }
            // The age check runs only when no mileage alert was raised, so a vehicle gets at most
            // one oil-change alert.
            if (!alerteKm && dv.DateVidange is DateTime dt)
            {
                // Counts calendar months and ignores the day: a change on 31 January and a reading
                // on 1 March give 2 months.
                int mois = (today.Year - dt.Year) * 12 + today.Month - dt.Month;
                int seuilM = Settings.VidangeMois;
                if (mois >= seuilM)
                    l.Add(new Alerte { Niveau = "Attention", Categorie = "Vidange", Element = v.Libelle,
                        Echeance = dt.AddMonths(seuilM), Detail = $"Dernière vidange il y a {mois} mois" });
            }
        }

        // Permis client : seulement pour les locations en cours
        foreach (var c in Db.Q<Client>("SELECT * FROM Client WHERE PermisExpireLe IS NOT NULL\n" +
                                     "AND Id IN (SELECT ClientId FROM Contrat WHERE Statut='EnCours')"))
        {
            // The null-forgiving access holds because the query keeps only rows where
            // PermisExpireLe is not null.
            int j = (c.PermisExpireLe!.Value.Date - today).Days;
            if (j <= preavis)
                l.Add(new Alerte { Niveau = j <= 7 ? "Critique" : "Attention", Categorie = "Permis client (location en cours)", Element = c.NomComplet,
                    Echeance = c.PermisExpireLe.Value.Date,
                    Detail = j < 0 ? $"Expiré depuis {-j} j" : j == 0 ? "Expire aujourd'hui" : $"Expire dans {j} j" });
        }

        // Caution à restituer (contrats terminés dont la caution est toujours détenue).
        foreach (var r in Db.Q<ContratRow>($@"SELECT * FROM (
            SELECT ct.*, cl.Nom || ' ' || COALESCE(cl.Prenom,'') AS ClientNom,
                   v.Marque || ' ' || v.Modele || ' - ' || v.Immatriculation AS VehiculeLibelle,
                   {CautionService.SqlDetenue("ct")} AS CautionDetenue
            FROM Contrat ct JOIN Client cl ON cl.Id = ct.ClientId JOIN Vehicule v ON v.Id = ct.VehiculeId
            WHERE ct.Statut = 'Termine') WHERE CautionDetenue > 0.005"))
            l.Add(new Alerte
            {
                Niveau = "Attention",
                Categorie = "Caution à restituer",
                Element = r.Numero + " - " + r.ClientNom.Trim(),
                Echeance = r.DateRetourReelle,
                Detail = $"{r.CautionDetenue:N0} DA détenus"
            });

        // Réservations non converties : départ dans les 24 h, ou dont la date est dépassée.
        // Filtre SQL pour ne lire que les réservations récentes.
        foreach (var r in Db.Q<ResAlerteRow>(@"SELECT r.Id, r.DateDebut, r.DateFin, cl.Nom || ' ' || COALESCE(cl.Prenom,'') AS ClientNom,
            v.Marque || ' ' || v.Modele || ' - ' || v.Immatriculation AS VehiculeLibelle
            FROM Reservation r JOIN Client cl ON cl.Id = r.ClientId JOIN Vehicule v ON v.Id = r.VehiculeId
            WHERE r.Statut = 'Confirmee' AND r.DateFin > @ancien AND r.DateDebut < @bientot",
            new { ancien = Db.S(now.AddDays(-30)), bientot = Db.S(now.AddHours(24)) }))
        {
            // The query keeps reservations ending within the last 30 days and starting before 24
            // hours from now. The branches then test the end first, so an expired reservation is
            // never also reported as one to convert.
            string el = r.ClientNom.Trim() + " - " + r.VehiculeLibelle;
            if (r.DateFin < now)
                l.Add(new Alerte { Niveau = "Attention", Categorie = "Réservation expirée",
                    Element = el, Echeance = r.DateFin,
                    Detail = "Non convertie en contrat : à annuler" });
            else if (r.DateDebut <= now)
                l.Add(new Alerte { Niveau = "Attention", Categorie = "Réservation à convertir",
                    Element = el, Echeance = r.DateDebut,
                    Detail = "Début dépassé : créer le contrat" });
            else
                l.Add(new Alerte { Niveau = "Info", Categorie = "Départ prévu sous 24 h",
                    Element = el, Echeance = r.DateDebut,
                    Detail = "Début à " + r.DateDebut.ToString("dd/MM HH:mm") });
        }

        // Sorts by Ordre, then by due date. Alerts without a date, such as the oil-change mileage
        // ones, are treated as MaxValue and come last within their group.
        return l.OrderBy(a => a.Ordre).ThenBy(a => a.Echeance ?? DateTime.MaxValue).ToList();
    }

    public static DataTable ToTable(IEnumerable<Alerte> src)
    {
        var t = new DataTable();
        // These header texts matter: Style finds the level column by the exact "Niveau" header.
        foreach (var c in new[] { "Niveau", "Catégorie", "Élément", "Échéance", "Détail" })
            t.Columns.Add(c, typeof(string));
        foreach (var a in src)
        {
            // A midnight time is treated as a date-only value. Document expiries therefore show
            // "dd/MM/yyyy", while return times show hours too.
            string ech = a.Echeance == null ? "" :
                a.Echeance.Value.TimeOfDay == TimeSpan.Zero ? a.Echeance.Value.ToString("dd/MM/yyyy")
                                              : a.Echeance.Value.ToString("dd/MM/yyyy HH:mm");
            t.Rows.Add(a.Niveau, a.Categorie, a.Element, ech, a.Detail);
        }
        return t;
    }

    /// <summary>
    /// One shared bold font is reused for every formatted cell instead of creating a new one per
    /// cell.
    /// </summary>
    private static readonly Font Gras = new("Segoe UI", 9.5f, FontStyle.Bold);
    /// <summary>Met en gras et colore la cellule Niveau selon sa valeur.</summary>
    public static void Style(DataGridView g)
    {
        // Each call attaches one more handler, so this is meant to be called once per grid.
        g.CellFormatting += (_, e) =>
        {
            // Header rows and columns come in with negative indexes and are skipped, as are empty
            // or non-string values.
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || e.Value is not string niveau) return;
            if (g.Columns[e.ColumnIndex].HeaderText != "Niveau") return;
            e.CellStyle.Font = Gras;
            // Critique shows in the danger colour, Attention in dark orange, and any other level,
            // such as Info, in the primary colour.
            e.CellStyle.ForeColor = niveau == "Critique" ? Ui.Danger : niveau == "Attention" ? Color.DarkOrange : Ui.Primary;
        };
    }
}
