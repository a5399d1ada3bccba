using Guna.UI2.WinForms;
using System.Globalization;

namespace MelreRia;

static class Program
{
    [STAThread]
    static void Main()
    {
        ApplicationConfiguration.Initialize();
        // Aucune erreur ne doit se traduire par une fermeture silencieuse
        // ou un plantage : on la consigne et on continue quand c'est possible.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => Erreur(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Erreur(e.ExceptionObject as Exception);
        // Affichage et calcul en français local (chiffres et dates cohérents),
        // quel que soit le format régional de Windows.
        CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("fr-FR");
        CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo("fr-FR");
        // The default cultures only reach threads created later, so the already-running thread
        // gets its culture set here.
        System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");

        try
        {
            // If any of these steps throws, a message is shown and the program exits before the
            // licence check or login.
            Db.Init();
            Settings.Load();
            Lang.Init();
            BackupService.Auto(false); // sauvegarde de secours du jour, si absente
        }
        catch (Exception ex)
        {
            MessageBox.Show(Lang.T("Impossible d'ouvrir la base de données :\n" + ex.Message),
                "MelreRia", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        LicenseService.Initialize();
        HeartbeatService.EnvoyerAsync();
        if (!LicenseService.IsValid)
        {
            using var lic = new FrmLicense(obligatoire: true); // licence périmée : saisie obligatoire
            lic.ShowDialog();
            // Checked again after the dialog; if the licence is still invalid, the program exits.
            if (!LicenseService.IsValid) return;
        }

        while (true)
        {
            using (var login = new FrmLogin())
            {
                if (login.ShowDialog() != DialogResult.OK) break;
            }
            var main = new FrmMain();
            // Retry from the main window means logging out and back to the login screen; any other
            // result ends the loop and the application.
            try { if (main.ShowDialog() != DialogResult.Retry) break; }
            finally { main.Dispose(); }
        }
        // This is reached only through the loop, not through the early returns above.
        BackupService.Auto(true); // sauvegarde de secours à la fermeture
    }

    static void Erreur(Exception? ex)
    {
        // ex can be null when the thrown object is not an Exception.
        string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                  "MelreRia", "errors.log");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(log)!);
            File.AppendAllText(log, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] v{UpdateService.VersionLocale}\r\n{ex}\r\n\r\n");
        }
        catch { /* journal impossible à écrire → on affiche au moins un message */ }
        MessageBox.Show(Lang.T($"Une erreur inattendue s'est produite :\n{ex?.Message ?? "inconnue"}\n\nVos données sont intactes. Si le problème persiste, envoyez le fichier errors.log à ZENTATIX :\n{log}"),
            "MelreRia", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}
