/*
 * Wraps all SQLite access for the application. Init must run before any query: it registers the
 * DateTime handler, creates the database folder, applies the full schema only to a new file, then
 * runs idempotent migrations on every start and seeds an admin user when none exists. Each query
 * helper opens its own connection through Open, which enables foreign keys, runs one command and
 * disposes the connection. Dates are stored as invariant "yyyy-MM-dd HH:mm:ss" text, written by S
 * and DateTimeHandler and read back by DateTimeHandler, while D and DT build SQL expressions that
 * reformat stored columns for display.
 */
using System.Data;
using System.Data.Common;
using Dapper;
using Microsoft.Data.Sqlite;

namespace MelreRia;

public static class Db
{
    /// <summary>
    /// The database lives in a per-user local application data folder, so each Windows account gets
    /// its own file.
    /// </summary>
    public static readonly string DbPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelreRia", "melreria.db");
    /// <summary>
    /// Fixed-width, most-significant-first text, so stored dates sort and compare correctly as
    /// plain strings, as the CHECK (DateFin &gt;= DateDebut) constraint relies on.
    /// </summary>
    public const string Fmt = "yyyy-MM-dd HH:mm:ss";

    /// <summary>
    /// A null date gives a null string, which Dapper sends as a NULL parameter; invariant culture
    /// keeps separators independent of the machine locale.
    /// </summary>
    public static string? S(DateTime? d) => d?.ToString(Fmt, System.Globalization.CultureInfo.InvariantCulture);
    // formatage d'affichage SQLite (jj/mm/aaaa)
    public static string D(string col) => "strftime('%d/%m/%Y', " + col + ")";
    /// <summary>
    /// Same as D but keeps hours and minutes; the column name is pasted into the SQL text as given.
    /// </summary>
    public static string DT(string col) => "strftime('%d/%m/%Y %H:%M', " + col + ")";

    public static SqliteConnection Open()
    {
        // With the provider's default mode, opening creates the file when it does not exist yet.
        var c = new SqliteConnection($"Data Source={DbPath}");
        c.Open();
        // SQLite enables foreign keys per connection, so every new connection must set this;
        // without it REFERENCES, ON DELETE CASCADE and ON DELETE SET NULL are not enforced.
        using var pr = c.CreateCommand(); pr.CommandText = "PRAGMA foreign_keys = ON;"; pr.ExecuteNonQuery();
        return c;
    }

    /// <summary>
    /// Executed only when the database file did not exist before Init, so changes here do not reach
    /// existing files; those rely on Migration and MigrerV3.
    /// </summary>
    const string Schema = @"
PRAGMA foreign_keys = ON;

CREATE TABLE Utilisateur (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Nom TEXT NOT NULL,
    Login TEXT NOT NULL UNIQUE,
    MotDePasseHash TEXT NOT NULL,
    Role TEXT NOT NULL CHECK (Role IN ('Admin','Agent','Comptable'))
);

CREATE TABLE Client (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Nom TEXT NOT NULL,
    Prenom TEXT,
    DateNaissance TEXT,
    Telephone TEXT,
    Adresse TEXT,
    NumPermis TEXT NOT NULL,
    PermisDelivreLe TEXT,
    PermisExpireLe TEXT,
    NumPieceIdentite TEXT,
    NIF TEXT,                       -- si client entreprise
    ListeNoire INTEGER NOT NULL DEFAULT 0,
    Notes TEXT
);

CREATE TABLE Vehicule (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Immatriculation TEXT NOT NULL UNIQUE,
    Marque TEXT NOT NULL,
    Modele TEXT NOT NULL,
    Annee INTEGER,
    Couleur TEXT,
    Carburant TEXT,                 -- Essence / Diesel / GPL
    Boite TEXT,                     -- Manuelle / Auto
    Kilometrage INTEGER NOT NULL DEFAULT 0,
    TarifJour REAL NOT NULL,
    Caution REAL NOT NULL DEFAULT 0,
    Statut TEXT NOT NULL DEFAULT 'Disponible'
        CHECK (Statut IN ('Disponible','Loue','Maintenance','Hors service')),
    AssuranceExpireLe TEXT,
    ControleTechniqueExpireLe TEXT,
    VignetteExpireLe TEXT
);

CREATE TABLE Reservation (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ClientId INTEGER NOT NULL REFERENCES Client(Id),
    VehiculeId INTEGER NOT NULL REFERENCES Vehicule(Id),
    DateDebut TEXT NOT NULL,
    DateFin TEXT NOT NULL,
    Statut TEXT NOT NULL DEFAULT 'Confirmee'
        CHECK (Statut IN ('Confirmee','Annulee','Convertie')),
    Acompte REAL NOT NULL DEFAULT 0,
    CHECK (DateFin >= DateDebut)
);

CREATE TABLE Contrat (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Numero TEXT NOT NULL UNIQUE,
    ReservationId INTEGER REFERENCES Reservation(Id),
    ClientId INTEGER NOT NULL REFERENCES Client(Id),
    VehiculeId INTEGER NOT NULL REFERENCES Vehicule(Id),
    ConducteurSecondaireId INTEGER REFERENCES Client(Id),
    DateDepart TEXT NOT NULL,
    DateRetourPrevue TEXT NOT NULL,
    DateRetourReelle TEXT,
    KmDepart INTEGER NOT NULL,
    KmRetour INTEGER,
    CarburantDepart TEXT,           -- 1/4, 1/2, 3/4, Plein
    CarburantRetour TEXT,
    EtatDepart TEXT,                -- observations / dommages
    EtatRetour TEXT,
    TarifJour REAL NOT NULL,
    Remise REAL NOT NULL DEFAULT 0,
    Caution REAL NOT NULL DEFAULT 0,
    FraisSupplementaires REAL NOT NULL DEFAULT 0,
    Statut TEXT NOT NULL DEFAULT 'EnCours'
        CHECK (Statut IN ('EnCours','Termine','Annule'))
);

CREATE TABLE Paiement (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ContratId INTEGER NOT NULL REFERENCES Contrat(Id),
    DatePaiement TEXT NOT NULL,
    Montant REAL NOT NULL,
    Mode TEXT NOT NULL CHECK (Mode IN ('Especes','Cheque','Virement','CIB')),
    Type TEXT NOT NULL CHECK (Type IN ('Acompte','Solde','Caution','RemboursementCaution','RemboursementAcompte')),
    Reference TEXT,
    Timbre REAL NOT NULL DEFAULT 0   -- droit de timbre perçu avec ce paiement (espèces)
);

CREATE TABLE Facture (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Numero TEXT NOT NULL UNIQUE,
    ContratId INTEGER NOT NULL REFERENCES Contrat(Id),
    DateFacture TEXT NOT NULL,
    TotalHT REAL NOT NULL,
    TauxTVA REAL NOT NULL DEFAULT 19,
    TimbreFiscal REAL NOT NULL DEFAULT 0,   -- somme des timbres perçus sur les paiements en espèces
    TotalTTC REAL NOT NULL,                 -- TTC + timbre (négatif pour un avoir)
    FactureOrigineId INTEGER REFERENCES Facture(Id),   -- renseigné pour un avoir
    Motif TEXT                                          -- motif de l'avoir
);

CREATE TABLE Maintenance (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    VehiculeId INTEGER NOT NULL REFERENCES Vehicule(Id),
    DateIntervention TEXT NOT NULL,
    Type TEXT NOT NULL,             -- Vidange, Pneus, Freins, Réparation...
    Kilometrage INTEGER,
    Cout REAL NOT NULL DEFAULT 0,
    Description TEXT
);

CREATE TABLE Infraction (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ContratId INTEGER NOT NULL REFERENCES Contrat(Id),
    DateInfraction TEXT NOT NULL,
    Nature TEXT,
    Montant REAL NOT NULL DEFAULT 0,
    Refacturee INTEGER NOT NULL DEFAULT 0
);

CREATE INDEX IX_Reservation_Vehicule ON Reservation(VehiculeId, DateDebut, DateFin);
CREATE INDEX IX_Contrat_Vehicule ON Contrat(VehiculeId, DateDepart, DateRetourPrevue);
CREATE INDEX IX_Contrat_Client ON Contrat(ClientId);
CREATE INDEX IX_Paiement_Contrat ON Paiement(ContratId);";

    /// <summary>
    /// Every statement uses IF NOT EXISTS, so this batch runs on every start and only adds what an
    /// older file lacks.
    /// </summary>
    const string Migration = @"CREATE TABLE IF NOT EXISTS Dommage (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ContratId INTEGER NOT NULL REFERENCES Contrat(Id),
    Phase TEXT NOT NULL CHECK (Phase IN ('Depart','Retour')),
    Zone TEXT NOT NULL,
    Nature TEXT NOT NULL,
    Gravite TEXT NOT NULL,
    Description TEXT,
    CoutEstime REAL NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS Retenue (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ContratId INTEGER NOT NULL REFERENCES Contrat(Id),
    DateRetenue TEXT NOT NULL,
    Montant REAL NOT NULL,
    Motif TEXT NOT NULL,
    DommageId INTEGER REFERENCES Dommage(Id) ON DELETE SET NULL
);
CREATE TABLE IF NOT EXISTS EtatLieux (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ContratId INTEGER NOT NULL REFERENCES Contrat(Id),
    Phase TEXT NOT NULL CHECK (Phase IN ('Depart','Retour')),
    Accessoires TEXT,
    Proprete TEXT,
    UNIQUE (ContratId, Phase)
);
CREATE INDEX IF NOT EXISTS IX_Dommage_Contrat ON Dommage(ContratId, Phase);
CREATE INDEX IF NOT EXISTS IX_Retenue_Contrat ON Retenue(ContratId);
CREATE TABLE IF NOT EXISTS FactureLigne (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    FactureId INTEGER NOT NULL REFERENCES Facture(Id) ON DELETE CASCADE,
    Ordre INTEGER NOT NULL DEFAULT 0,
    Designation TEXT NOT NULL,
    Quantite REAL NOT NULL DEFAULT 1,
    PrixUnitaireHT REAL NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS IX_FactureLigne_Facture ON FactureLigne(FactureId);
CREATE TABLE IF NOT EXISTS Rappel (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Type TEXT NOT NULL,
    RefId INTEGER NOT NULL,
    DateEnvoi TEXT NOT NULL,
    Canal TEXT
);
CREATE INDEX IF NOT EXISTS IX_Rappel_Ref ON Rappel(Type, RefId);
CREATE TABLE IF NOT EXISTS ClientDocument (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ClientId INTEGER NOT NULL REFERENCES Client(Id) ON DELETE CASCADE,
    Type TEXT NOT NULL,
    NomFichier TEXT NOT NULL,
    Contenu BLOB NOT NULL,
    DateAjout TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS IX_ClientDocument_Client ON ClientDocument(ClientId);";

    public static void Init()
    {
        // Registered first so that DateTime parameters and columns in the queries below, and in
        // every later query, go through DateTimeHandler.
        SqlMapper.AddTypeHandler(new DateTimeHandler());
        Directory.CreateDirectory(Path.GetDirectoryName(DbPath)!);
        // Checked before Open, because opening creates the file and would hide that it is new.
        bool create = !File.Exists(DbPath);
        using var c = Open();
        if (create) c.Execute(Schema);
        // Created outside Schema so that files made before this table existed also get it.
        c.Execute("CREATE TABLE IF NOT EXISTS Parametres (Cle TEXT PRIMARY KEY, Valeur TEXT)");
        c.Execute(Migration);
        // Runs after Migration and on every start; each step checks the current structure before
        // changing it.
        MigrerV3(c);
        // Utilisateur admin par défaut
        if (c.ExecuteScalar<int>("SELECT COUNT(*) FROM Utilisateur") == 0)
            c.Execute("INSERT INTO Utilisateur (Nom, Login, MotDePasseHash, Role) VALUES ('Administrateur','admin',@h,'Admin')", new { h = Security.Hash("admin") });
    }

    /// <summary>
    /// Row shape for the stamp recalculation in MigrerV3; Montant is read from a REAL column into
    /// decimal.
    /// </summary>
    internal class PaiementLigne { public int Id { get; set; } public int ContratId { get; set; } public decimal Montant { get; set; } }

    /// <summary>Migration idempotente de la base v3.0 vers v3.x (comptabilité : paiements & factures).
    /// Reprend les données existantes ; les timbres des paiements en espèces sont recalculés
    /// sur le cumul de chaque contrat.</summary>
    static void MigrerV3(SqliteConnection c)
    {
        string paiementSql = c.ExecuteScalar<string>("SELECT sql FROM sqlite_master WHERE type='table' AND name='Paiement'") ?? "";
        // Files created from the current Schema already contain this type name in their table SQL,
        // so the rebuild runs only on older files whose Paiement table lacks it.
        if (!paiementSql.Contains("RemboursementAcompte"))
        {
            // The tx variable is passed to every command because the provider requires commands on
            // a connection with an open transaction to join it; if anything throws before Commit,
            // disposing the transaction rolls the rebuild back.
            using var tx = c.BeginTransaction();
            c.Execute(@"CREATE TABLE Paiement_new (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            ContratId INTEGER NOT NULL REFERENCES Contrat(Id),
                            DatePaiement TEXT NOT NULL,
                            Montant REAL NOT NULL,
                            Mode TEXT NOT NULL CHECK (Mode IN ('Especes','Cheque','Virement','CIB')),
                            Type TEXT NOT NULL CHECK (Type IN ('Acompte','Solde','Caution','RemboursementCaution','RemboursementAcompte')),
                            Reference TEXT,
                            Timbre REAL NOT NULL DEFAULT 0)", null, tx);
            // Rows keep their Id so existing references stay valid; Timbre starts at 0 for every
            // row and is recomputed below only for cash deposits and balances.
            c.Execute(@"INSERT INTO Paiement_new (Id, ContratId, DatePaiement, Montant, Mode, Type, Reference, Timbre)
                        SELECT Id, ContratId, DatePaiement, Montant, Mode, Type, Reference, 0 FROM Paiement", null, tx);
            // SQLite cannot change a CHECK constraint in place, hence copy, drop and rename;
            // dropping the old table also drops its index, which the next statements recreate.
            c.Execute("DROP TABLE Paiement", null, tx);
            c.Execute("ALTER TABLE Paiement_new RENAME TO Paiement", null, tx);
            c.Execute("CREATE INDEX IF NOT EXISTS IX_Paiement_Contrat ON Paiement(ContratId)", null, tx);
            // timbre selon le barème progressif, appliqué au cumul par contrat
            var eps = c.Query<PaiementLigne>(@"SELECT Id, ContratId, Montant FROM Paiement
                            WHERE Mode='Especes' AND Type IN ('Acompte','Solde') ORDER BY ContratId, Id", null, tx).ToList();
            // cur starts at -1, which no AUTOINCREMENT Id takes, so the first row always starts a
            // new contract; the ORDER BY keeps each contract's payments contiguous and in
            // insertion order.
            int cur = -1; decimal cumul = 0;
            foreach (var p in eps)
            {
                if (p.ContratId != cur) { cur = p.ContratId; cumul = 0; }
                // Each payment is charged only the stamp increase its amount causes on the
                // contract's running total. With two cash payments of 3000 then 2000, the second
                // gets TimbreFiscal(5000) − TimbreFiscal(3000). When no difference is clamped, the
                // stamps of one contract add up to TimbreFiscal(total) − TimbreFiscal(0).
                decimal t = Math.Max(0, TarifService.TimbreFiscal(cumul + p.Montant, true) - TarifService.TimbreFiscal(cumul, true));
                cumul += p.Montant;
                // Zero stamps need no write because every row was copied with Timbre = 0.
                if (t > 0) c.Execute("UPDATE Paiement SET Timbre=@t WHERE Id=@Id", new { t, p.Id }, tx);
            }
            tx.Commit();
        }
        // Facture : colonnes ajoutées, indépendamment du rebuild ci-dessus (idempotent)
        var fcols = c.Query<string>("SELECT name FROM pragma_table_info('Facture')").ToList();
        // Columns are read once before any ALTER, and each missing column is added separately, so
        // a file that already has some of them is still completed.
        if (!fcols.Contains("FactureOrigineId"))
            c.Execute("ALTER TABLE Facture ADD COLUMN FactureOrigineId INTEGER NULL REFERENCES Facture(Id)");
        if (!fcols.Contains("Motif"))
            c.Execute("ALTER TABLE Facture ADD COLUMN Motif TEXT NULL");
        foreach (var col in new[] { "ClientNom", "ClientAdresse", "ClientNIF", "Notes", "ModifieLe" })
            if (!fcols.Contains(col)) c.Execute("ALTER TABLE Facture ADD COLUMN " + col + " TEXT NULL");
    }

    /// <summary>
    /// Each helper opens and disposes its own connection, so consecutive calls never share a
    /// transaction; results are fully read into a list before the connection closes.
    /// </summary>
    public static List<T> Q<T>(string sql, object? p = null) { using var c = Open(); return c.Query<T>(sql, p).ToList(); }
    /// <summary>
    /// Returns the default of T when the query yields no row.
    /// </summary>
    public static T? One<T>(string sql, object? p = null) { using var c = Open(); return c.QueryFirstOrDefault<T>(sql, p); }
    public static T? Scalar<T>(string sql, object? p = null) { using var c = Open(); return c.ExecuteScalar<T>(sql, p); }
    /// <summary>
    /// Returns the number of rows affected.
    /// </summary>
    public static int Exec(string sql, object? p = null) { using var c = Open(); return c.Execute(sql, p); }

    /// <summary>Exécute une requête et renvoie un DataTable (pour les rapports).</summary>
    public static DataTable Table(string sql, object? p = null)
    {
        using var c = Open();
        using var r = c.ExecuteReader(sql, p);
        var dt = new DataTable();
        // Columns are typed object because SQLite can return different storage classes for the
        // same column from row to row; a query with no rows still yields a table with its columns.
        for (int i = 0; i < r.FieldCount; i++) dt.Columns.Add(r.GetName(i), typeof(object));
        while (r.Read())
        {
            var row = dt.NewRow();
            // SQL NULL becomes DBNull.Value, the null marker that DataTable consumers expect.
            for (int i = 0; i < r.FieldCount; i++) row[i] = r.IsDBNull(i) ? DBNull.Value : r.GetValue(i);
            dt.Rows.Add(row);
        }
        return dt;
    }

    /// <summary>Sauvegarde à chaud de la base vers un fichier.</summary>
    public static void Backup(string dest)
    {
        // VACUUM INTO fails when the target file already exists and is not empty, so any previous
        // backup is removed first.
        if (File.Exists(dest)) File.Delete(dest);
        using var c = Open();
        // The path is embedded as an SQL string literal, with single quotes doubled so that a
        // quote in the path stays part of the text.
        c.Execute("VACUUM INTO '" + dest.Replace("'", "''") + "'");
    }
}

/// <summary>
/// Makes DateTime values round-trip through the text format of Db.Fmt.
/// </summary>
internal class DateTimeHandler : SqlMapper.TypeHandler<DateTime>
{
    /// <summary>
    /// Accepts a value the provider already returns as DateTime, otherwise parses the stored text
    /// with invariant culture.
    /// </summary>
    public override DateTime Parse(object value) => value is DateTime dt ? dt : DateTime.Parse((string)value, System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Writes the parameter as a string in Db.Fmt, matching what S produces, so values written
    /// through Dapper and through S compare and sort consistently.
    /// </summary>
    public override void SetValue(System.Data.IDbDataParameter parameter, DateTime value) { parameter.DbType = DbType.String; parameter.Value = value.ToString(Db.Fmt, System.Globalization.CultureInfo.InvariantCulture); }
}
