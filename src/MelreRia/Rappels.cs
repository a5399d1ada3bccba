namespace MelreRia;

/// <summary>Ligne lue par les requêtes de rappel (contrat ou réservation).</summary>
public class RappelRow
{
    public int Id { get; set; }
    public string? Numero { get; set; }
    public string? Client { get; set; }
    public string? Tel { get; set; }
    public string? Vehicule { get; set; }
    public string? Plaque { get; set; }
    public DateTime Quand { get; set; }
}

/// <summary>Un message à envoyer : Retour, Retard ou Reservation, pour le contrat / la réservation RefId.</summary>
public class RappelItem
{
    public string Type { get; set; } = "";
    public int RefId { get; set; }
    public string Numero { get; set; } = "";
    public string Client { get; set; } = "";
    public string Tel { get; set; } = "";
    public string Vehicule { get; set; } = "";
    public string Plaque { get; set; } = "";
    public DateTime Quand { get; set; }
}

/// <summary>Dernier envoi d'un rappel (table Rappel).</summary>
public class RappelLog
{
    public string Type { get; set; } = "";
    public int RefId { get; set; }
    public DateTime Dernier { get; set; }
}

/// <summary>« Message… » : numéro et texte modifiables avant l'envoi par WhatsApp ou SMS.</summary>
public static class RappelDialog
{
    public static bool Ouvrir(RappelItem r)
    {
        var fields = new List<Field>
        {
            new("info", "Client", FT.Info, $"{r.Client} — {r.Vehicule} ({r.Plaque})"),
            new("tel", "Numéro", FT.Text, r.Tel, true),
            new Field("canal", "WhatsApp / SMS", FT.Combo, "WhatsApp").Opts("WhatsApp", "SMS"),
            new("msg", "Message…", FT.Memo, MessageService.Build(r), true),
        };
        using var d = new EditDialog("Message…", fields, "Envoyer");
        return d.ShowDialog() == DialogResult.OK
            && MessageService.Envoyer(d.Result!.S("canal"), r, d.Result.S("tel"), d.Result.S("msg"));
    }
}
