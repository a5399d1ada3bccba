/*
 * Builds reminder messages for rentals due back, overdue rentals and upcoming reservations, then
 * hands them to WhatsApp or the SMS handler on this PC. Charger, ForContrat and ForReservation
 * read rows through the shared SQL and turn each row into a RappelItem via From, choosing Retard
 * when the date is already past. Build fills the matching template for that item. Envoyer
 * normalises the phone number with Intl, opens the link and writes a row to the Rappel table.
 * Derniers reads that table back so the caller can see the last send for each item.
 */
using System.Diagnostics;
using Dapper;

namespace MelreRia;

/// <summary>
/// Messages prêts à envoyer par WhatsApp ou SMS : retours prévus, retards, réservations.
/// Le message part depuis le téléphone de l'agence (wa.me / sms:), sans envoi automatique.
/// Chaque envoi est journalisé, avec son type et l'élément concerné.
/// </summary>
public static class MessageService
{
    /// <summary>
    /// Default texts used when no setting overrides them. Build replaces the braced placeholders,
    /// and of these defaults only DefRetard contains {jours}.
    /// </summary>
    public const string DefRetour = "Bonjour {client}, ici {agence}. Rappel : le véhicule {vehicule} ({plaque}) est à restituer le {date} à {heure}. Merci de nous prévenir en cas de retard ou de prolongation. {tel}";
    public const string DefRetard = "Bonjour {client}, ici {agence}. Le véhicule {vehicule} ({plaque}) devait être restitué le {date} à {heure} ({jours} de retard). Merci de nous contacter au plus vite : {tel}";
    public const string DefResa = "Bonjour {client}, ici {agence}. Rappel de votre réservation : {vehicule} le {date} à {heure}. N'oubliez pas votre permis de conduire et votre pièce d'identité. À bientôt ! {tel}";

    /// <summary>
    /// Both fragments end with a space after an open WHERE so callers can append "AND …" filters.
    /// They return the same column names, so one RappelRow type maps either source, and
    /// reservations give an empty Numero.
    /// </summary>
    private const string SqlContrat = @"SELECT c.Id, c.Numero, TRIM(COALESCE(cl.Prenom,'') || ' ' || cl.Nom) AS Client, COALESCE(cl.Telephone,'') AS Tel,
                                v.Marque || ' ' || v.Modele AS Vehicule, v.Immatriculation AS Plaque, c.DateRetourPrevue AS Quand
                                FROM Contrat c JOIN Client cl ON cl.Id = c.ClientId JOIN Vehicule v ON v.Id = c.VehiculeId
                                WHERE c.Statut = 'EnCours' ";
    private const string SqlResa = @"SELECT r.Id, '' AS Numero, TRIM(COALESCE(cl.Prenom,'') || ' ' || cl.Nom) AS Client, COALESCE(cl.Telephone,'') AS Tel,
                             v.Marque || ' ' || v.Modele AS Vehicule, v.Immatriculation AS Plaque, r.DateDebut AS Quand
                             FROM Reservation r JOIN Client cl ON cl.Id = r.ClientId JOIN Vehicule v ON v.Id = r.VehiculeId
                             WHERE r.Statut = 'Confirmee' ";

    public static string Template(string type)
    {
        // Any type other than Retard or Reservation, including Retour or an unexpected value,
        // falls back to the return template.
        return type == "Retard" ? Lang.T(Settings.Get("msg_retard", DefRetard))
             : type == "Reservation" ? Lang.T(Settings.Get("msg_resa", DefResa))
             : Lang.T(Settings.Get("msg_retour", DefRetour));
    }

    public static string Build(RappelItem r)
    {
        var ecart = DateTime.Now - r.Quand;
        // Elapsed time since Quand. Thirty minutes late gives 0 whole hours, raised to "1 h", and
        // 50 hours late gives "2 j". A future date makes ecart negative, which also ends as "1 h".
        var jours = ecart.TotalHours < 24 ? $"{Math.Max(1, (int)ecart.TotalHours)} h" : $"{(int)ecart.TotalDays} j";
        // A placeholder that is absent from the template is simply skipped.
        return Template(r.Type)
            .Replace("{client}", r.Client).Replace("{vehicule}", r.Vehicule).Replace("{plaque}", r.Plaque)
            .Replace("{numero}", r.Numero ?? "").Replace("{date}", r.Quand.ToString("dd/MM/yyyy"))
            .Replace("{heure}", r.Quand.ToString("HH:mm")).Replace("{jours}", jours)
            .Replace("{agence}", Settings.Get("agence_nom", "notre agence")).Replace("{tel}", Settings.Get("agence_tel", ""))
            .Trim();
    }

    /// <summary>Numéro au format international (chiffres seuls). Le wa.me et sms: exigent l'indicatif pays.</summary>
    public static string? Intl(string? tel)
    {
        // Example: "0555 12 34 56" keeps only its digits, giving "0555123456". The leading 0 is
        // swapped for 213, giving "213555123456", which has 12 digits and is returned.
        var d = new string((tel ?? "").Where(char.IsDigit).ToArray());
        if (d.StartsWith("00")) d = d[2..];
        else if (d.StartsWith('0')) d = "213" + d[1..];          // mobile algérien sans indicatif
        else if (d.Length == 9) d = "213" + d;                   // saisi sans le 0
        // Anything outside 11 to 15 digits, including empty or null input, yields null, and
        // Envoyer treats null as a missing number.
        return d.Length is >= 11 and <= 15 ? d : null;
    }

    /// <summary>Ouvre WhatsApp/SMS avec le message prérempli et journalise l'envoi.</summary>
    public static bool Envoyer(string canal, RappelItem r, string? tel, string msg)
    {
        var num = Intl(tel);
        if (num == null)
        {
            Ui.Warn("Numéro de téléphone manquant ou invalide pour " + r.Client + ".\nSaisissez-le dans la fiche client (ex. 0555 12 34 56).");
            return false;
        }
        // Percent-encoding keeps spaces, accents and line breaks intact inside the query string.
        var enc = Uri.EscapeDataString(msg);
        var url = canal == "SMS" ? $"sms:+{num}?body={enc}" : $"https://wa.me/{num}?text={enc}";
        // If no handler opens the link, the message is copied to the clipboard as a fallback and
        // false is returned before any log row is written.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { try { System.Windows.Forms.Clipboard.SetText(msg); } catch { } Ui.Warn(canal == "SMS" ? "Aucune application SMS n'est disponible sur ce PC.\nLe message a été copié : collez-le dans votre application." : "Impossible d'ouvrir WhatsApp.\nLe message a été copié : collez-le dans WhatsApp."); return false; }
        // The row is written only after the link was opened, so Derniers reflects launches, not
        // confirmed deliveries.
        Db.Exec("INSERT INTO Rappel (Type, RefId, DateEnvoi, Canal) VALUES (@t, @r, @d, @c)", new { t = r.Type, r = r.RefId, d = Db.S(DateTime.Now), c = canal });
        return true;
    }

    /// <summary>Dernier envoi par élément, pour ne pas relancer deux fois : clé « Type|RefId ».</summary>
    public static Dictionary<string, DateTime> Derniers()
        => Db.Q<RappelLog>("SELECT Type, RefId, MAX(DateEnvoi) AS Dernier FROM Rappel GROUP BY Type, RefId")
             .ToDictionary(x => $"{x.Type}|{x.RefId}", x => x.Dernier);

    /// <summary>
    /// Null columns become empty strings so the Replace calls in Build never receive null.
    /// </summary>
    private static RappelItem From(RappelRow x, string type) => new()
    {
        Type = type, RefId = x.Id, Numero = x.Numero ?? "", Client = x.Client ?? "", Tel = x.Tel ?? "",
        Vehicule = x.Vehicule ?? "", Plaque = x.Plaque ?? "", Quand = x.Quand
    };

    /// <summary>Liste des messages en attente : retours dus/prévus bientôt + retards + réservations à venir.</summary>
    public static List<RappelItem> Charger()
    {
        var now = DateTime.Now;
        var aujourdhui = Db.S(now);
        // The limit is midnight two days ahead. Run at 15:00 on day D, it covers the rest of D and
        // all of D+1, and a return due on D+2 at 09:00 is left out.
        var limite = Db.S(DateTime.Today.AddDays(2));   // prévus dans les 48 h (et retards)
        var liste = new List<RappelItem>();

        // A contract due earlier than now is marked Retard, and one due later but before the limit
        // is marked Retour.
        foreach (var x in Db.Q<RappelRow>(SqlContrat + "AND c.DateRetourPrevue < @fin ORDER BY c.DateRetourPrevue", new { fin = limite }))
            liste.Add(From(x, x.Quand < now ? "Retard" : "Retour"));
        // date() compares only the day, so a reservation that started earlier today is still
        // listed.
        foreach (var x in Db.Q<RappelRow>(SqlResa + "AND date(r.DateDebut) >= date(@now) AND r.DateDebut < @fin ORDER BY r.DateDebut", new { now = aujourdhui, fin = limite }))
            liste.Add(From(x, "Reservation"));
        return liste;
    }

    /// <summary>Message d'un contrat précis. null si le contrat n'est plus en cours.</summary>
    public static RappelItem? ForContrat(int id)
    {
        var x = Db.One<RappelRow>(@"SELECT c.Id, c.Numero, TRIM(COALESCE(cl.Prenom,'') || ' ' || cl.Nom) AS Client, COALESCE(cl.Telephone,'') AS Tel,
                                v.Marque || ' ' || v.Modele AS Vehicule, v.Immatriculation AS Plaque, c.DateRetourPrevue AS Quand
                                FROM Contrat c JOIN Client cl ON cl.Id = c.ClientId JOIN Vehicule v ON v.Id = c.VehiculeId
                                WHERE c.Statut = 'EnCours' AND c.Id = @id", new { id });
        // There is no date window here, so any contract still in progress yields a message,
        // however far off its return date is.
        return x == null ? null : From(x, x.Quand < DateTime.Now ? "Retard" : "Retour");
    }

    /// <summary>Message d'une réservation précise. null si elle n'est plus confirmée.</summary>
    public static RappelItem? ForReservation(int id)
    {
        var x = Db.One<RappelRow>(@"SELECT r.Id, '' AS Numero, TRIM(COALESCE(cl.Prenom,'') || ' ' || cl.Nom) AS Client, COALESCE(cl.Telephone,'') AS Tel,
                             v.Marque || ' ' || v.Modele AS Vehicule, v.Immatriculation AS Plaque, r.DateDebut AS Quand
                             FROM Reservation r JOIN Client cl ON cl.Id = r.ClientId JOIN Vehicule v ON v.Id = r.VehiculeId
                             WHERE r.Statut = 'Confirmee' AND r.Id = @id", new { id });
        return x == null ? null : From(x, "Reservation");
    }
}
