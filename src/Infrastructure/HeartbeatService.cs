using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace MelreRia;

/// <summary>Ping périodique vers le serveur de suivi pour recenser les postes actifs.</summary>
public static class HeartbeatService
{
    public static string ApiBase { get; set; } = Settings.Get("api_base", "https://tracking.example/app/");

    // Secret partagé avec l'API (ping.php)
    internal const string ApiToken = "<API_TOKEN>";
    internal const string Produit = "melreria";
    private static readonly TimeSpan Intervalle = TimeSpan.FromHours(12);
    private const string SettingKey = "ping_last";

    // Un HttpClient unique pour toute l'application : créer un HttpClient (et un handler
    // TLS) à chaque ping fragmente les connexions et coûte cher.
    internal static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    /// <summary>
    /// Returns a new dictionary each call, so callers can add keys freely.
    /// </summary>
    internal static Dictionary<string, object> Corps() => new()
    {
        ["token"] = ApiToken,
        ["produit"] = Produit,
        ["machine_id"] = LicenseService.MachineIdDisplay,
        ["entreprise"] = Settings.Get("agence_nom", ""),
        ["version"] = UpdateService.VersionLocale,
        ["prolongations_utilisees"] = LicenseService.ProlongationsUtilisees
    };

    public static async Task EnvoyerAsync()
    {
        try
        {
            // Sends when the stored tick count is missing or unreadable. If the clock moves back
            // before the stored time, the difference is negative, so pings stay skipped until 12
            // hours past that time.
            if (long.TryParse(Settings.Get(SettingKey, ""), out var dernier) &&
                DateTime.UtcNow - new DateTime(dernier, DateTimeKind.Utc) < Intervalle)
                return;

            var corps = Corps();
            corps["statut"] = LicenseService.StatutServeur;
            // Zero outside the trial state.
            corps["jours_essai_restants"] = LicenseService.State == LicState.Trial ? LicenseService.DaysLeft : 0;
            corps["os"] = Environment.OSVersion.ToString();
            using var content = new StringContent(JsonSerializer.Serialize(corps), Encoding.UTF8, "application/json");
            using var r = await Http.PostAsync(ApiBase + "ping.php", content);
            // Only a success status records the time, so a failed or refused ping is retried on
            // the next call.
            if (r.IsSuccessStatusCode)
                Settings.Set(SettingKey, DateTime.UtcNow.Ticks.ToString());
        }
        catch { /* silencieux : le ping ne doit jamais bloquer l'application */ }
    }
}
