using Dapper;

namespace MelreRia;

/// <summary>Calcul de la disponibilité d'un véhicule sur une période.</summary>
public static class DisponibiliteService
{
    /// <summary>True si le véhicule est libre sur [debut, fin]. Les ids à ignorer permettent de modifier
    /// un contrat ou une réservation sans qu'ils se bloquent eux-mêmes.</summary>
    public static bool EstDisponible(int vehiculeId, DateTime debut, DateTime fin, int? ignoreReservationId = null, int? ignoreContratId = null)
    {
        using var cnx = Db.Open();
        // Le véhicule lui-même (introuvable, en entretien ou hors service) bloque toute location.
        var statut = cnx.ExecuteScalar<string>("SELECT Statut FROM Vehicule WHERE Id=@vehiculeId", new { vehiculeId });
        if (statut == null || statut == "Maintenance" || statut == "Hors service") return false;

        var p = new { vehiculeId, debut = Db.S(debut)!, fin = Db.S(fin)!, now = Db.S(DateTime.Now)!, ignoreReservationId, ignoreContratId };

        // Conflit avec une réservation confirmée qui chevauche la période.
        int reservations = cnx.ExecuteScalar<int>(
            @"SELECT COUNT(*) FROM Reservation
            WHERE VehiculeId=@vehiculeId AND Statut='Confirmee' AND DateDebut < @fin AND DateFin > @debut
              AND (@ignoreReservationId IS NULL OR Id <> @ignoreReservationId)", p);
        if (reservations > 0) return false;

        // Conflit avec une location EN COURS : une location en retard occupe le véhicule
        // au moins jusqu'à maintenant.
        int contratsLocation = cnx.ExecuteScalar<int>(
            @"SELECT COUNT(*) FROM Contrat
            WHERE VehiculeId=@vehiculeId AND Statut='EnCours' AND DateDepart < @fin
              AND (CASE WHEN DateRetourPrevue < @now THEN @now ELSE DateRetourPrevue END) > @debut
              AND (@ignoreContratId IS NULL OR Id <> @ignoreContratId)", p);
        return contratsLocation == 0;
    }

    /// <summary>Véhicules libres sur la période, triés par marque/modèle.</summary>
    public static List<Vehicule> Disponibles(DateTime debut, DateTime fin, int? ignoreReservationId = null, int? ignoreContratId = null)
    {
        var tous = Db.Q<Vehicule>("SELECT * FROM Vehicule ORDER BY Marque, Modele");
        return tous.Where(v => EstDisponible(v.Id, debut, fin, ignoreReservationId, ignoreContratId)).ToList();
    }
}
