/*
 * Plain data types for a car rental application: clients, vehicles, reservations, contracts with
 * their damage, deposit retentions and inventories, invoices and their lines, alerts, and flat row
 * shapes that carry query results. Most are property bags without logic. The computed members
 * derive display labels and money amounts: CautionEtat works out the deposit still held,
 * FactureLigne and FactureDraft roll line prices up into HT, TVA and TTC, and Alerte maps its
 * level to a sort rank.
 */
namespace MelreRia;

// ---------- Alertes ----------
public class Alerte
{
    public string Niveau;        // Critique | Attention | Info
    public string Categorie;     // Permis | Réservation | Véhicule | Contrat
    public string Element;       // client / véhicule concerné
    public string Detail;        // explication
    public DateTime? Echeance;

    /// <summary>
    /// Sort rank where lower means more urgent; any Niveau other than the two named values,
    /// including "Info", null or an unexpected string, ranks 2.
    /// </summary>
    public int Ordre => Niveau switch { "Critique" => 0, "Attention" => 1, _ => 2 };
}

public class VidangeRow
{
    public int VehiculeId { get; set; }
    public int? Km { get; set; }
    public DateTime? DateVidange { get; set; }
}

public class ResAlerteRow
{
    public int Id { get; set; }
    public DateTime DateDebut { get; set; }
    public DateTime DateFin { get; set; }
    public string ClientNom { get; set; }
    public string VehiculeLibelle { get; set; }
}

public class SumRow
{
    public int Key { get; set; }
    public decimal Total { get; set; }
}

// ---------- Contrôles ----------
public class Opt
{
    public int Id { get; set; }
    public string Texte { get; set; }
}

/// <summary>
/// A key/text pair for list controls, which call ToString to display an entry; the text goes
/// through Lang.T while Key carries the value behind it.
/// </summary>
public class Item
{
    public object Key;
    public string Text;
    public override string ToString() => Lang.T(Text);
}

// ---------- Modèles ----------
public class Client
{
    public int Id { get;  set; }
    public string Nom { get;  set; }
    public string Prenom { get;  set; }
    public DateTime? DateNaissance { get;  set; }
    public string Telephone { get;  set; }
    public string Adresse { get;  set; }
    public string NumPermis { get;  set; }
    public DateTime? PermisDelivreLe { get;  set; }
    public DateTime? PermisExpireLe { get;  set; }
    public string NumPieceIdentite { get;  set; }
    public string NIF { get;  set; }   // NIF - numéro d'identification fiscale (Algérie)
    public bool ListeNoire { get;  set; }
    public string Notes { get;  set; }

    /// <summary>
    /// C# concatenates null as empty, and Trim drops the separator when one part is missing, e.g.
    /// Nom "A" with Prenom null gives "A" rather than "A ".
    /// </summary>
    public string NomComplet => (Nom + " " + Prenom).Trim();
    /// <summary>
    /// The warning appears only when the expiry date is strictly before today; a licence expiring
    /// today, or with no expiry date, is not flagged.
    /// </summary>
    public string LibelleChoix => NomComplet +
        " - permis " + NumPermis +
        (PermisExpireLe.HasValue && PermisExpireLe.Value.Date < DateTime.Today ? "  ⚠ EXPIRÉ" : "");
}

/// <summary>
/// Nullable members (ReservationId, ConducteurSecondaireId, DateRetourReelle, KmRetour) allow a
/// contract without that value; amounts are decimal to avoid binary rounding on money.
/// </summary>
public class Contrat
{
    public int Id { get;  set; }
    public string Numero { get;  set; }
    public int? ReservationId { get;  set; }
    public int ClientId { get;  set; }
    public int VehiculeId { get;  set; }
    public int? ConducteurSecondaireId { get;  set; }
    public DateTime DateDepart { get;  set; }
    public DateTime DateRetourPrevue { get;  set; }
    public DateTime? DateRetourReelle { get;  set; }
    public int KmDepart { get;  set; }
    public int? KmRetour { get;  set; }
    public string CarburantDepart { get;  set; }
    public string CarburantRetour { get;  set; }
    public string EtatDepart { get;  set; }
    public string EtatRetour { get;  set; }
    public decimal TarifJour { get;  set; }
    public decimal Remise { get;  set; }
    public decimal Caution { get;  set; }
    public decimal FraisSupplementaires { get;  set; }
    public string Statut { get;  set; }
}

/// <summary>
/// A contract widened with joined display labels and payment and deposit totals, so a list can show
/// each row without further lookups.
/// </summary>
public class ContratRow : Contrat
{
    public string ClientNom { get; set; }
    public string VehiculeLibelle { get; set; }
    public decimal Paye { get; set; }
    public decimal CautionEncaissee { get; set; }
    public decimal CautionRestituee { get; set; }
    public decimal CautionRetenu { get; set; }      // déduite des frais / dommages du contrat
    public decimal CautionDetenue { get; set; }      // le reste encore détenu
    public string FactureNumero { get; set; }       // facture de ce contrat, null s'il n'y en a pas
}

// Constat des dommages d'un contrat.
public class Dommage
{
    public int Id { get;  set; }
    public int ContratId { get;  set; }
    public string Phase { get;  set; }
    public string Zone { get;  set; }
    public string Nature { get;  set; }
    public string Gravite { get;  set; }
    public string Description { get;  set; }
    public decimal CoutEstime { get;  set; }
}

// Retenue prélevée sur la caution du client pour un contrat.
public class Retenue
{
    public int Id { get;  set; }
    public int ContratId { get;  set; }
    public DateTime DateRetenue { get;  set; }
    public decimal Montant { get;  set; }
    public string Motif { get;  set; }
    public int? DommageId { get;  set; }
}

public class EtatLieuxInfo
{
    public int Id { get;  set; }
    public int ContratId { get;  set; }
    public string Phase { get;  set; }
    public string Accessoires { get;  set; }
    public string Proprete { get;  set; }
}

// Lecture de la caution d'un contrat ; Detenue est ce qui est calculé.
public record CautionEtat(decimal Encaissee, decimal Retenu, decimal Restituee)
{
    /// <summary>
    /// Nothing here clamps the value, e.g. 50000 collected, 12000 retained and 30000 returned give
    /// 8000 held.
    /// </summary>
    public decimal Detenue => Encaissee - Retenu - Restituee;
}

public class Facture
{
    public int Id { get;  set; }
    public string Numero { get;  set; }
    public int ContratId { get;  set; }
    public DateTime DateFacture { get;  set; }
    public decimal TotalHT { get;  set; }
    public decimal TauxTVA { get;  set; }
    public decimal TimbreFiscal { get;  set; }
    public decimal TotalTTC { get;  set; }
    public int? FactureOrigineId { get;  set; } // facture d'origine, pour un avoir
    public string Motif { get;  set; }
    public string ClientNom { get;  set; }
    public string ClientAdresse { get;  set; }
    public string ClientNIF { get;  set; }
    public string Notes { get;  set; }
    public DateTime? ModifieLe { get;  set; }
}

// Une ligne d'article de la facture
public class FactureLigne
{
    public int Id { get;  set; }
    public int FactureId { get;  set; }
    public int Ordre { get;  set; }
    public string Designation { get;  set; }
    /// <summary>
    /// Defaults to one, so a new line priced without a quantity totals its unit price.
    /// </summary>
    public decimal Quantite { get;  set; } = 1;
    public decimal PrixUnitaireHT { get;  set; }
    /// <summary>
    /// Math.Round on decimal uses banker's rounding by default, e.g. 0.5 × 0.25 = 0.125 rounds to
    /// 0.12, not 0.13.
    /// </summary>
    public decimal TotalHT { get => Math.Round(Quantite * PrixUnitaireHT, 2); }
}

// Tout ce qu'il faut pour éditer puis imprimer une facture.
public class FactureDraft
{
    /// <summary>
    /// The TVA rate and stamp are kept as entered, while HT, TVA and TTC are recomputed from Lignes
    /// on every read.
    /// </summary>
    public int? FactureId;                                        // null => facture non enregistrée
    public int ContratId;
    public string Numero;
    public DateTime Date = DateTime.Today;
    public string ClientNom, ClientAdresse, ClientNIF, Notes;
    public decimal TauxTVA;
    public decimal Timbre;
    public List<FactureLigne> Lignes = [];
    /// <summary>
    /// Lines with a blank designation are left out even if priced, so an unnamed line adds nothing;
    /// an empty list gives 0.
    /// </summary>
    public decimal HT            => Lignes.Where(l => !string.IsNullOrWhiteSpace(l.Designation)).Sum(l => l.TotalHT);
    /// <summary>
    /// TauxTVA is a percentage, e.g. HT 10000 at 19 gives 1900.00, rounded to two decimals after
    /// the multiplication.
    /// </summary>
    public decimal TVA           => Math.Round(HT * TauxTVA / 100, 2);
    /// <summary>
    /// The stamp is added after tax and is not itself taxed, e.g. 10000 + 1900 + Timbre.
    /// </summary>
    public decimal TTC           => HT + TVA + Timbre;
    public string ContratNumero, VehiculeLibelle;
    /// <summary>
    /// These contract amounts are stored separately; nothing in this class ties them to the
    /// computed HT and TTC of the lines.
    /// </summary>
    public decimal ContratHT, ContratTTC;
    public DateTime? ModifieLe;
    public bool EstAvoir;
    public bool Annulee;
}

// Montants d'une location : jours, HT, TVA, TTC
public record Montants(int Jours, decimal HT, decimal TVA, decimal TTC);
/// <summary>
/// A fixed list of vehicle brand names, kept in the order shown here.
/// </summary>
public static class Marques
{
    // Marques en circulation en Algérie
    public static readonly string[] Liste =
    {
        "Renault", "Dacia", "Peugeot", "Citroën", "DS", "Hyundai", "Kia", "Toyota",
        "Volkswagen", "Seat", "Skoda", "Fiat", "Chery", "Suzuki", "Nissan", "Ford",
        "Mercedes-Benz", "BMW", "Audi", "Opel", "Chevrolet", "Mazda", "Mitsubishi", "Honda",
        "Isuzu", "Geely", "MG", "JAC", "Changan", "BYD", "Jeep", "Land Rover",
        "Mini", "Lada", "Haval", "Great Wall", "Dongfeng", "Foton", "Jetour", "Cupra",
        "Alfa Romeo", "Volvo", "Lexus", "Subaru", "Daihatsu", "Iveco", "Mahindra", "SsangYong",
        "Jaguar", "Porsche", "Tesla", "Dodge", "GMC", "Maserati", "Infiniti", "FAW",
        "GAC", "Exeed", "Bestune", "Daewoo", "Smart", "Lancia", "Genesis", "RAM",
        "Datsun", "Proton", "BAIC", "Brilliance", "Maxus", "Bentley", "Rolls-Royce", "Ferrari",
        "Lamborghini", "Aston Martin", "McLaren", "Lynk & Co"
    };
}

public class Reservation
{
    public int Id { get;  set; }
    public int ClientId { get;  set; }
    public int VehiculeId { get;  set; }
    public DateTime DateDebut { get;  set; }
    public DateTime DateFin { get;  set; }
    public string Statut { get;  set; }
    public decimal Acompte { get;  set; }
}

public class Utilisateur
{
    public int Id { get;  set; }
    public string Nom { get;  set; }
    public string Login { get;  set; }
    public string MotDePasseHash { get;  set; }
    public string Role { get;  set; }
}

public class Vehicule
{
    public int Id { get;  set; }
    public string Immatriculation { get;  set; }
    public string Marque { get;  set; }
    public string Modele { get;  set; }
    public int? Annee { get;  set; }
    public string Couleur { get;  set; }
    public string Carburant { get;  set; }
    public string Boite { get;  set; }
    public int Kilometrage { get;  set; }
    public decimal TarifJour { get;  set; }
    public decimal Caution { get;  set; }
    public string Statut { get;  set; }
    public DateTime? AssuranceExpireLe { get;  set; }
    public DateTime? ControleTechniqueExpireLe { get;  set; }
    public DateTime? VignetteExpireLe { get;  set; }

    /// <summary>
    /// Null parts interpolate as empty, e.g. Marque "Renault", Modele null, Immatriculation "X"
    /// gives "Renault  - X" with a double space.
    /// </summary>
    public string Libelle => $"{Marque} {Modele} - {Immatriculation}";
}
