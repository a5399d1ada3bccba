/*
 * Tests for the reminder queue. It lists late returns, returns due and upcoming reservations,
 * fills message templates from settings and client data, and turns phone numbers into
 * international form. The page must show each entry's send state and refuse to log a send to an
 * invalid number.
 */
using System.Windows.Forms;

namespace MelreRia.Tests;

public class RappelsTests
{
    public RappelsTests() { TestEnv.Reset(); Session.User = Db.One<Utilisateur>("SELECT * FROM Utilisateur WHERE Login='admin'")!; }

    static readonly DateTime J = DateTime.Today.AddHours(9);

    /// <summary>
    /// Seeds four cases: a return overdue by two days, one due tomorrow, one due in ten days and a
    /// reservation starting tomorrow.
    /// </summary>
    static (int retard, int retour, int resa) Remplir()
    {
        int retard = TestEnv.Contrat(TestEnv.Client("Late"), TestEnv.Vehicule("1-1"), J.AddDays(-3), J.AddDays(-2));
        int retour = TestEnv.Contrat(TestEnv.Client("Demain"), TestEnv.Vehicule("2-2"), J, J.AddDays(1));
        TestEnv.Contrat(TestEnv.Client("Loin"), TestEnv.Vehicule("3-3"), J, J.AddDays(10));
        int resa = Db.Scalar<int>(@"INSERT INTO Reservation (ClientId, VehiculeId, DateDebut, DateFin, Statut) VALUES (@c, @v, @d, @f, 'Confirmee');
                                    SELECT last_insert_rowid()", new { c = TestEnv.Client("Resa"), v = TestEnv.Vehicule("4-4"), d = Db.S(J.AddDays(1)), f = Db.S(J.AddDays(3)) });
        return (retard, retour, resa);
    }

    [Fact]
    public void QueueListsLateReturnsDueReturnsAndReservations()
    {
        var (retard, retour, resa) = Remplir();
        var q = MessageService.Charger();
        // The ten-day contract is absent from the queue, and the entries come in this order by
        // type.
        Assert.Equal(new[] { ("Retard", retard), ("Retour", retour), ("Reservation", resa) }, q.Select(x => (x.Type, x.RefId)));
        Assert.Equal("Retard", MessageService.ForContrat(retard)!.Type);
        Assert.Null(MessageService.ForReservation(999));
    }

    [Fact]
    public void MessageHasItsPlaceholdersFilled()
    {
        // Agency name and phone feed the template's placeholders.
        Settings.Set("agence_nom", "Auto Sahel"); Settings.Set("agence_tel", "021 00 00 00");
        var (retard, _, _) = Remplir();
        var m = MessageService.Build(MessageService.ForContrat(retard)!);
        // The client reads as "Karim Late" because TestEnv.Client always sets the first name
        // Karim. Days late are truncated: at 15:00 today, a return due two days ago at 09:00 is
        // 2.25 days late, which gives 2.
        Assert.Equal($"Bonjour Karim Late, ici Auto Sahel. Le véhicule Renault Clio (1-1) devait être restitué le {J.AddDays(-2):dd/MM/yyyy} à 09:00 (" +
                     $"{(int)(DateTime.Now - J.AddDays(-2)).TotalDays} j de retard). Merci de nous contacter au plus vite : 021 00 00 00", m);
        Assert.DoesNotContain("{", m);
    }

    /// <summary>
    /// Cases: a leading 0 or a bare nine digits gets 213 in front; a "+" or "00" prefix is dropped.
    /// A number that is too short, or an empty one, gives null.
    /// </summary>
    [Theory]
    [InlineData("0555 12 34 56", "213555123456")]
    [InlineData("555123456", "213555123456")]
    [InlineData("+33 6 12 34 56 78", "33612345678")]
    [InlineData("0033612345678", "33612345678")]
    [InlineData("0555 12", null)]
    [InlineData("", null)]
    public void NumbersTurnInternational(string tel, string? intl) => Assert.Equal(intl, MessageService.Intl(tel));

    [Fact]
    public void LastSendTurnsTheStateToSentAndABadNumberIsRefused()
    {
        var (retard, retour, _) = Remplir();
        // A two-digit number makes this client's entry invalid.
        Db.Exec("UPDATE Client SET Telephone='12' WHERE Nom='Demain'");
        // An earlier send logged for the late contract should mark that entry as sent.
        Db.Exec("INSERT INTO Rappel (Type, RefId, DateEnvoi, Canal) VALUES ('Retard', @retard, @d, 'WhatsApp')", new { retard, d = Db.S(DateTime.Now) });
        using var page = new RappelsPage();
        using var host = UiDriver.Host(page);
        var g = UiDriver.All(page).OfType<DataGridView>().First();
        Assert.Equal(new[] { "Envoyé", "Numéro invalide", "À envoyer" }, UiDriver.Column(g, "État"));
        UiDriver.Click(page, "Retours");
        Assert.Equal(new[] { "Retour" }, UiDriver.Column(g, "Type"));
        g.CurrentCell = g.Rows[0].Cells["Client"];
        // Opens the message dialog, picks SMS, and expects the refusal box. The Rappel count
        // staying at 1 shows that nothing was logged.
        UiDriver.Click(page, "Message…",
            UiDriver.Fill(("canal", "SMS")),
            UiDriver.Answer("OK", "Numéro de téléphone manquant ou invalide pour Karim Demain"));
        Assert.Equal(1, Db.Scalar<int>("SELECT COUNT(*) FROM Rappel"));
    }
}
