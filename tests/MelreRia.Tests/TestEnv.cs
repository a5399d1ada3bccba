using System.Runtime.CompilerServices;
using Dapper;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelreRia.Tests;

/// <summary>Every test runs on a fresh data folder under /tmp (LocalApplicationData = $XDG_DATA_HOME under Mono),
/// never on a real user's base.</summary>
static class TestEnv
{
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "melreria-tests-" + Guid.NewGuid().ToString("N"));
    static string _adminHash = "";   // admin / admin as the fresh base created it

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Dir);
        // Set before Db.Init and Settings.Load, so that the base and the settings are created
        // under Dir and not in the user's own folders.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Dir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir);
        // Fixes the culture so that number and date formats in the tests do not depend on the
        // machine they run on.
        System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("fr-FR");
        Db.Init();
        // Read once from the fresh base, so that Reset can restore the admin password a test may
        // have changed.
        _adminHash = Db.Scalar<string>("SELECT MotDePasseHash FROM Utilisateur WHERE Login='admin'")!;
        Settings.Load();
        HeartbeatService.ApiBase = "http://127.0.0.1:9/app/";   // nothing of the maker's is ever called from a test
    }

    /// <summary>Empties the business tables so that each test starts from a fresh agency.</summary>
    public static void Reset()
    {
        using var c = Db.Open();
        // Off so that rows which reference one another can be deleted in any order.
        c.Execute("PRAGMA foreign_keys = OFF");
        foreach (var t in new[] { "FactureLigne", "Facture", "Retenue", "Dommage", "EtatLieux", "Paiement", "Infraction", "Maintenance",
                                  "Contrat", "Reservation", "ClientDocument", "Rappel", "Client", "Vehicule", "Parametres" })
            c.Execute($"DELETE FROM {t}");
        // Only the admin account survives, with its first password put back.
        c.Execute("DELETE FROM Utilisateur WHERE Login <> 'admin'");
        c.Execute("UPDATE Utilisateur SET MotDePasseHash=@h WHERE Login='admin'", new { h = _adminHash });
        // Reloaded after Parametres has been emptied, so that no setting carries over from one
        // test to the next.
        Settings.Load();
        Settings.Set("update_url", "http://127.0.0.1:9/version.json");   // nothing of the maker's is ever called from a test
    }

    public static int Client(string nom = "Benali", DateTime? permisExpire = null, bool listeNoire = false) =>
        Db.Scalar<int>(@"INSERT INTO Client (Nom, Prenom, Telephone, NumPermis, PermisExpireLe, ListeNoire)
                         VALUES (@nom, 'Karim', '0555 12 34 56', 'P-123', @pe, @listeNoire); SELECT last_insert_rowid();",
            new { nom, pe = Db.S(permisExpire), listeNoire });

    public static int Vehicule(string plaque = "12345-120-16", decimal tarif = 5000, decimal caution = 20000, string statut = "Disponible") =>
        Db.Scalar<int>(@"INSERT INTO Vehicule (Immatriculation, Marque, Modele, Kilometrage, TarifJour, Caution, Statut)
                         VALUES (@plaque, 'Renault', 'Clio', 10000, @tarif, @caution, @statut); SELECT last_insert_rowid();",
            new { plaque, tarif, caution, statut });

    public static int FreePort()
    {
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        // Port 0 lets the system choose a free port. The listener is stopped so the caller can
        // bind that port, though another process may take it in between.
        l.Start(); int p = ((System.Net.IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        return p;
    }

    /// <summary>A running contract created by the program's own service.</summary>
    public static int Contrat(int client, int vehicule, DateTime depart, DateTime retour, decimal acompte = 0, string mode = "Especes", bool caution = false, int? reservation = null)
    {
        var v = Db.One<Vehicule>("SELECT * FROM Vehicule WHERE Id=@vehicule", new { vehicule })!;
        return ContratService.Creer(new Contrat
        {
            ClientId = client, VehiculeId = vehicule, ReservationId = reservation, DateDepart = depart, DateRetourPrevue = retour,
            KmDepart = v.Kilometrage, TarifJour = v.TarifJour, Caution = v.Caution, CarburantDepart = "Plein"
        }, acompte, mode, caution);
    }
}
