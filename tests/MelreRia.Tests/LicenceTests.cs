/*
 * Tests the licence service: the seven-day trial, its expiry while running, refusal of empty or
 * wrong keys, detection of a clock set back or edited licence data, and online activation and
 * heartbeat against a local server. The login window and the licence window are covered too.
 * LicenseService.Horloge supplies the current time, so tests move it forward or back instead of
 * waiting. It is static, so Dispose restores the real clock after every test.
 */
using System.Windows.Forms;

namespace MelreRia.Tests;

public class LicenceTests : IDisposable
{
    public LicenceTests() { TestEnv.Reset(); LicenseService.Initialize(); }
    public void Dispose() => LicenseService.Horloge = () => DateTime.Now;

    [Fact]
    public void FreshBaseRunsTheSevenDayTrial()
    {
        Assert.Equal(LicState.Trial, LicenseService.State);
        Assert.Equal(7, LicenseService.DaysLeft);
        Assert.True(LicenseService.IsValid);
        Assert.Equal("Essai : 7 jour(s) restant(s)", LicenseService.StatusText);
        // The machine id is shown as four groups of four uppercase hexadecimal digits.
        Assert.Matches("^[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}$", LicenseService.MachineIdDisplay);
        // a restart keeps the same trial
        LicenseService.Horloge = () => DateTime.Now.AddDays(2).AddHours(1);
        LicenseService.Initialize();
        Assert.Equal(5, LicenseService.DaysLeft);
    }

    [Fact]
    public void TrialEndsAfterSevenDaysEvenWhileTheProgramIsOpen()
    {
        // One minute past seven days is enough for Recheck to return false, even without a
        // restart.
        LicenseService.Horloge = () => DateTime.Now.AddDays(7).AddMinutes(1);
        Assert.False(LicenseService.Recheck());
        Assert.Equal(LicState.Expired, LicenseService.State);
        Assert.Equal("Période d'essai terminée", LicenseService.StatusText);
    }

    [Theory]
    [InlineData("", "Saisissez une clé d'activation ou un code de prolongation.")]
    [InlineData("  - ", "Saisissez une clé d'activation ou un code de prolongation.")]
    [InlineData("ABCD-EFGH-IJKL-MNOP-QRST", "Clé invalide pour cet ordinateur.\nVérifiez la saisie ou contactez ZENTATIX.")]
    [InlineData("PRO-300001-DEADBEEF", "Clé invalide pour cet ordinateur.\nVérifiez la saisie ou contactez ZENTATIX.")]
    public void WrongOrEmptyKeysAreRefused(string key, string message)
    {
        // Both kinds of failure leave the state as Trial, so a refused key never ends the trial.
        Assert.False(LicenseService.TryActivate(key, out var m));
        Assert.Equal(message, m);
        Assert.Equal(LicState.Trial, LicenseService.State);
    }

    [Fact]
    public void ClockSetBackOrAlteredDataMakeTheLicenceInvalid()
    {
        // A Recheck three days ahead is expected to leave a later time in the licence data. Going
        // back to the real clock then counts as the clock having been set back.
        LicenseService.Horloge = () => DateTime.Now.AddDays(3);
        LicenseService.Recheck();
        LicenseService.Horloge = () => DateTime.Now;
        LicenseService.Initialize();
        Assert.Equal(LicState.Tampered, LicenseService.State);
        Assert.False(LicenseService.IsValid);

        TestEnv.Reset(); LicenseService.Initialize();
        // The second case raises the bonus days from 0 to 30 directly in the stored JSON. The
        // changed data no longer passes the check on the next Initialize.
        Settings.Set("licence", Settings.Get("licence").Replace("\"JoursBonus\":0", "\"JoursBonus\":30"));
        LicenseService.Initialize();
        Assert.Equal(LicState.Tampered, LicenseService.State);
        Assert.Equal("Licence invalide", LicenseService.StatusText);
    }

    [Fact]
    public void OnlineActivationIsSentToTheServerAndRefused()
    {
        var dir = Directory.CreateDirectory(Path.Combine(TestEnv.Dir, "zentatix-" + Guid.NewGuid().ToString("N"))).FullName;
        using var server = new ZentatixServer.Server(TestEnv.FreePort(), dir);
        HeartbeatService.ApiBase = server.Prefix + "app/";
        try
        {
            var r = LicenseOnlineService.ActiverAsync().GetAwaiter().GetResult();
            // Ok with Applied false means the request reached the server but no licence was
            // granted, so the state stays Trial.
            Assert.Equal((true, false), (r.Ok, r.Applied));
            Assert.StartsWith("Votre demande a été envoyée à ZENTATIX.", r.Message);
            Assert.Equal(LicState.Trial, LicenseService.State);
            // The server logs each activation request, and the request must carry this machine's
            // id.
            Assert.Contains(LicenseService.MachineIdDisplay, File.ReadAllText(Path.Combine(dir, "activations.log")));

            HeartbeatService.EnvoyerAsync().GetAwaiter().GetResult();
            // While on trial, the heartbeat reports the status "essai".
            Assert.Contains("\"statut\":\"essai\"", File.ReadAllText(Path.Combine(dir, "pings.log")));
        }
        finally { HeartbeatService.ApiBase = "http://127.0.0.1:9/app/"; }
        var down = LicenseOnlineService.ActiverAsync().GetAwaiter().GetResult();
        Assert.False(down.Ok);
        Assert.StartsWith("Impossible de joindre le serveur ZENTATIX.", down.Message);
    }

    [Fact]
    public void LoginAcceptsTheRightPasswordOnly()
    {
        using var login = new FrmLogin();
        UiDriver.Run(() => login.ShowDialog(), f =>
        {
            var boxes = UiDriver.All(f).OfType<Guna.UI2.WinForms.Guna2TextBox>().ToList();
            boxes[0].Text = "admin"; boxes[1].Text = "wrong";
            // Posted so this handler returns before the error message opens its own modal loop.
            f.BeginInvoke(new Action(() => UiDriver.Find<Button>(f, "Se connecter").PerformClick()));
        }, f =>
        {
            UiDriver.Answer("OK", "Identifiant ou mot de passe incorrect.")(f);
            login.BeginInvoke(new Action(() =>
            {
                // Only the password box is corrected; the login "admin" is still in the first box.
                UiDriver.All(login).OfType<Guna.UI2.WinForms.Guna2TextBox>().ToList()[1].Text = "admin";
                UiDriver.Find<Button>(login, "Se connecter").PerformClick();
            }));
        });
        Assert.Equal(DialogResult.OK, login.DialogResult);
        Assert.Equal("admin", Session.User.Login);
        // A successful login stores its login name for the next start.
        Assert.Equal("admin", Settings.Get("dernier_login"));
    }

    [Fact]
    public void LicenceWindowRefusesAWrongKey()
    {
        using var f = new FrmLicense(obligatoire: true);
        UiDriver.Run(() => f.ShowDialog(), w =>
        {
            // The first editable text box receives the key; read-only boxes are skipped.
            UiDriver.All(w).OfType<Guna.UI2.WinForms.Guna2TextBox>().First(t => !t.ReadOnly).Text = "1234-5678";
            w.BeginInvoke(new Action(() => UiDriver.Find<Button>(w, "Activer").PerformClick()));
        }, m =>
        {
            UiDriver.Answer("OK", "Clé invalide pour cet ordinateur.")(m);
            f.BeginInvoke(new Action(() => UiDriver.Find<Button>(f, "Quitter").PerformClick()));
        });
        // Quitter closes the mandatory licence window with Cancel, and the refused key leaves the
        // trial untouched.
        Assert.Equal(DialogResult.Cancel, f.DialogResult);
        Assert.Equal(LicState.Trial, LicenseService.State);
    }
}
