/*
 * Four row classes with only public get/set properties and no logic, each pairing text fields with
 * a count, a total or a date.
 */
using System.Data; using Dapper;

namespace MelreRia;

public class DashStat { public string Statut { get; set; } public int N { get; set; } }
/// <summary>
/// Mois is held as text, not a date, so this class neither parses nor orders months.
/// </summary>
public class DashMois { public string Mois { get; set; } public double Total { get; set; } }
public class DashRetour { public string Client { get; set; } public string Vehicule { get; set; } public string Plaque { get; set; } public DateTime Retour { get; set; } }
public class DashResa { public string Client { get; set; } public string Vehicule { get; set; } public DateTime Debut { get; set; } }
