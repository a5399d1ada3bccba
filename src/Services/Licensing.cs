using System.Text.Json;
using System.Security.Cryptography;
using System.IO;

namespace MelreRia
{
    public enum LicState { Activated, Trial, Expired, Tampered }

    /// <summary>
    /// Session partagee entre les fenetres.
    /// </summary>
    public static class Session
    {
        public static Utilisateur User;
    }
}

namespace MelreRia
{
    /// <summary>
    /// Licence : essai de 7 jours à partir du premier démarrage sur cet ordinateur, prolongeable par des codes
    /// à usage unique, puis activation par une clé liée à l'identifiant de l'ordinateur. Les données sont signées
    /// (HMAC) ; une donnée modifiée ou une horloge reculée rend la licence invalide.
    /// </summary>
    public static class LicenseService
    {
        // Secret partagé avec ZENTATIX (générateur de clés)
        private const string Secret = "<LICENSE_SECRET>";
        private const int JoursEssai = 7;
        private const string Cle = "licence";
        private static readonly TimeSpan Marge = TimeSpan.FromMinutes(10);   // décalage d'horloge toléré

        internal static Func<DateTime> Horloge = () => DateTime.Now;

        private sealed class Donnees
        {
            public long Premier { get; set; }              // premier démarrage (ticks)
            public long Dernier { get; set; }              // dernier démarrage vu (ticks) : l'horloge ne doit pas reculer
            public int JoursBonus { get; set; }
            public List<string> Codes { get; set; } = new();   // codes de prolongation déjà utilisés
            public string? CleActivation { get; set; }
            public string Sig { get; set; } = "";
        }

        private static Donnees _d = new();
        public static LicState State { get; private set; } = LicState.Expired;
        public static bool IsValid => State is LicState.Activated or LicState.Trial;
        public static int DaysLeft { get; private set; }
        public static int ProlongationsUtilisees => _d.Codes.Count;

        public static string StatusText => State switch
        {
            LicState.Activated => "Licence activée",
            LicState.Trial => $"Essai : {DaysLeft} jour(s) restant(s)",
            LicState.Expired => "Période d'essai terminée",
            _ => "Licence invalide"
        };

        public static string Detail => State switch
        {
            LicState.Activated => "Licence activée pour cet ordinateur.",
            LicState.Trial => $"Essai : {DaysLeft} jour(s) restant(s), jusqu'au {FinEssai:dd/MM/yyyy}.",
            LicState.Expired => "Période d'essai terminée.\nSaisissez une clé d'activation ou un code de prolongation.",
            _ => "Licence invalide : les données de licence ont été modifiées ou l'horloge a été reculée.\nContactez ZENTATIX."
        };

        /// <summary>Statut transmis au serveur ZENTATIX.</summary>
        public static string StatutServeur => State switch
        {
            LicState.Activated => "active", LicState.Trial => "essai", LicState.Expired => "expire", _ => "alteree"
        };

        private static DateTime FinEssai => new DateTime(_d.Premier).AddDays(JoursEssai + _d.JoursBonus);

        private static string? _machineId;
        /// <summary>Identifiant stable de l'ordinateur (16 caractères hexadécimaux).</summary>
        public static string MachineId => _machineId ??= Hex(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("MelreRia|" + Source())))[..16];
        public static string MachineIdDisplay => string.Join("-", Enumerable.Range(0, 4).Select(i => MachineId.Substring(i * 4, 4)));

        private static string Source()
        {
            foreach (var f in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                try { if (File.Exists(f)) return File.ReadAllText(f).Trim(); } catch { }
            try
            {
                using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (k?.GetValue("MachineGuid") is string g) return g;
            }
            catch { }
            return Environment.MachineName;
        }

        public static void Initialize()
        {
            string brut = Settings.Get(Cle, "");
            if (brut.Length == 0)
            {
                long now = Horloge().Ticks;
                _d = new Donnees { Premier = now, Dernier = now };
                Enregistrer();
            }
            else
            {
                try { _d = JsonSerializer.Deserialize<Donnees>(brut) ?? new Donnees(); }
                catch (JsonException) { _d = new Donnees(); }
            }
            Recheck();
        }

        /// <summary>Réévalue la licence (l'essai peut se terminer pendant l'utilisation).</summary>
        public static bool Recheck()
        {
            var now = Horloge();
            if (!Hex(Signer(_d)).Equals(_d.Sig, StringComparison.Ordinal) || now.Ticks < _d.Dernier - Marge.Ticks)
            { State = LicState.Tampered; DaysLeft = 0; return false; }
            if (now.Ticks > _d.Dernier) { _d.Dernier = now.Ticks; Enregistrer(); }
            DaysLeft = Math.Max(0, (int)Math.Ceiling((FinEssai - now).TotalDays));
            State = _d.CleActivation != null && Egal(_d.CleActivation, CleAttendue()) ? LicState.Activated
                  : DaysLeft > 0 ? LicState.Trial : LicState.Expired;
            return IsValid;
        }

        /// <summary>Applique une clé d'activation ou un code de prolongation (PRO-JJNNNN-XXXXXXXX).</summary>
        public static bool TryActivate(string key, out string message)
        {
            string k = Normaliser(key);
            if (k.Length == 0) { message = "Saisissez une clé d'activation ou un code de prolongation."; return false; }
            if (Egal(k, CleAttendue()))
            {
                // Une clé délivrée par ZENTATIX remet en ordre des données altérées : l'horloge repart de maintenant.
                if (State == LicState.Tampered) _d.Dernier = Horloge().Ticks;
                _d.CleActivation = k; Enregistrer();
                message = "Licence activée. Merci d'utiliser MelreRia !";
                return Recheck();
            }
            // Code de prolongation : PRO + jours (2 chiffres) + numéro (4) + contrôle (8)
            if (k.Length == 17 && k.StartsWith("PRO") && int.TryParse(k.Substring(3, 2), out int jours) && jours > 0
                && Egal(k.Substring(9), Mac("EXT|" + MachineId + "|" + k.Substring(3, 6))[..8]))
            {
                if (_d.Codes.Contains(k)) { message = "Ce code de prolongation a déjà été utilisé."; return false; }
                // Données altérées : un code ne doit pas re-signer ce qui a été modifié (jours ajoutés à la main...)
                if (State == LicState.Tampered) { message = Detail; return false; }
                _d.Codes.Add(k); _d.JoursBonus += jours; Enregistrer();
                message = $"Essai prolongé de {jours} jour(s).";
                return Recheck();
            }
            message = "Clé invalide pour cet ordinateur.\nVérifiez la saisie ou contactez ZENTATIX.";
            return false;
        }

        private static string CleAttendue() => Mac("ACT|" + MachineId)[..20];
        private static string Normaliser(string? s) => new string((s ?? "").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        private static bool Egal(string a, string b) =>
            CryptographicOperations.FixedTimeEquals(System.Text.Encoding.ASCII.GetBytes(a), System.Text.Encoding.ASCII.GetBytes(b));
        private static string Hex(byte[] b) => Convert.ToHexString(b);

        private static string Mac(string s)
        {
            using var h = new HMACSHA256(System.Text.Encoding.UTF8.GetBytes(Secret));
            return Hex(h.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s)));
        }

        private static byte[] Signer(Donnees d)
        {
            using var h = new HMACSHA256(System.Text.Encoding.UTF8.GetBytes(Secret + "|" + MachineId));
            return h.ComputeHash(System.Text.Encoding.UTF8.GetBytes(
                $"{d.Premier}|{d.Dernier}|{d.JoursBonus}|{string.Join(",", d.Codes)}|{d.CleActivation}"));
        }

        private static void Enregistrer()
        {
            _d.Sig = Hex(Signer(_d));
            Settings.Set(Cle, JsonSerializer.Serialize(_d));
        }
    }

    /// <summary>Activation en ligne : demande envoyée au serveur ZENTATIX, qui renvoie une clé une fois la demande traitée.</summary>
    public static class LicenseOnlineService
    {
        public sealed record Reponse(bool Ok, string Message, bool Applied);

        public static async Task<Reponse> ActiverAsync()
        {
            try
            {
                var corps = HeartbeatService.Corps();
                corps["statut"] = LicenseService.StatutServeur;
                using var content = new System.Net.Http.StringContent(JsonSerializer.Serialize(corps), System.Text.Encoding.UTF8, "application/json");
                using var r = await HeartbeatService.Http.PostAsync(HeartbeatService.ApiBase + "activation.php", content);
                r.EnsureSuccessStatusCode();
                using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
                if (doc.RootElement.TryGetProperty("cle", out var cle) && cle.GetString() is { Length: > 0 } k)
                {
                    bool ok = LicenseService.TryActivate(k, out var message);
                    return new Reponse(ok, message, ok);
                }
                return new Reponse(true, "Votre demande a été envoyée à ZENTATIX.\nDès qu'elle sera traitée, cliquez de nouveau sur « Activer en ligne ».", false);
            }
            catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or TaskCanceledException or JsonException)
            {
                return new Reponse(false, "Impossible de joindre le serveur ZENTATIX.\nVérifiez la connexion Internet, ou saisissez la clé reçue de ZENTATIX.", false);
            }
        }
    }
}
