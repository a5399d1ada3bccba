namespace MelreRia;

/// <summary>Calcul du montant à facturer pour un contrat.</summary>
public static class TarifService
{
    /// <summary>
    /// Nombre de jours facturés.
    /// La durée minimale de location est d'une journée.
    /// Au-delà, tout commencement de journée entière est compté :
    /// 3 jours sans rien = 3 jours, 3 j 1 h = 4 jours, 3 j 5 h = 4 jours.
    /// </summary>
    public static int NbJours(DateTime debut, DateTime fin)
    {
        var heures = (fin - debut).TotalHours;
        return Math.Max(1, (int)Math.Ceiling(heures / 24.0));
    }

    /// <summary>Montants HT/TVA/TTC d'une période. Total premier, TVA calculée dessus.</summary>
    public static Montants Calculer(DateTime debut, DateTime fin, decimal tarifJour, decimal remise, decimal frais)
    {
        var nb = NbJours(debut, fin);
        var ht = Math.Max(0, nb * tarifJour - remise + frais);
        var tva = Math.Round(ht * Settings.Tva / 100m, 2);
        return new Montants(nb, ht, tva, ht + tva);
    }

    /// <summary>Montants d'un contrat, du départ au retour prévu.</summary>
    public static Montants Calculer(Contrat c)
        => Calculer(c.DateDepart, c.DateRetourPrevue, c.TarifJour, c.Remise, c.FraisSupplementaires);

    /// <summary>Surprix réclamé en cas de retour tardif : au-delà de la marge de tolérance,
    /// chaque tranche de 24 h commencée depuis le retour prévu facture une journée. Montant indicatif – l'agence
    /// fixe librement le montant réellement encaissé.</summary>
    public static decimal FraisRetard(DateTime retourPrevu, DateTime retourReel, decimal tarifJour)
    {
        var ecart = retourReel - retourPrevu;
        if (ecart.TotalHours <= Settings.Tolerance) return 0;
        return (int)Math.Ceiling(ecart.TotalHours / 24.0) * tarifJour;
    }

    /// <summary>Timbre de quittance en espèces dû pour un encaissement (art. 351 CIDTA).
    /// 0 si le paiement n'est pas en espèces ou inférieur/égal à 300 DA. Au-delà :
    /// 1 % jusqu'à 30 000 DA, 1,5 % jusqu'à 100 000 DA, 2 % au-delà ; minimum 5 DA, maximum 2 500 DA.</summary>
    public static decimal TimbreFiscal(decimal montantEspeces, bool especes)
    {
        if (!especes || montantEspeces <= 300) return 0;
        var taux = montantEspeces <= 30000 ? 0.01m
                 : montantEspeces <= 100000 ? 0.015m
                 : 0.02m;
        return Math.Clamp(Math.Ceiling(montantEspeces * taux), 5m, 2500m);
    }
}
