/*
 * Tests of logging in and picking a pad: a wrong password, hidden branches, staging logins marked
 * by a leading @, a stored pad surviving a restart, naming a new pad, and what processAuthResponse
 * stores in Preferences.
 */
using System.Linq;
using Sign.Models.FSMOnline;
using Sign.Services;
using Xamarin.Essentials;
using Xunit;

namespace Sign.Tests
{
    public class LoginTests
    {
        [Fact]
        public void LogInShowsVisibleBranchesAndThePadsOfTheChosenOne()
        {
            using var app = new AppDriver();
            // A wrong password shows an alert and leaves no control disabled, so the corrected
            // password can be submitted at once.
            app.SubmitLogin(AppDriver.User, "falsch");
            app.Answer("Anmeldung fehlgeschlagen: E-Mail-Adresse oder Passwort falsch.", "OK");
            Assert.DoesNotContain("(deaktiviert)", app.Display);

            app.Type("Passwort", "geheim");
            app.Tap("[Anmelden]");
            // Only visible branches are offered, so Kiel is absent. After Lübeck is chosen, only
            // its pads are listed.
            var sheet = app.WaitFor("! Filiale wählen: [HH - Hamburg] [HL - Lübeck] [Abbrechen]");
            Assert.DoesNotContain("Kiel", sheet);
            app.Run(s => s.Answer("HL - Lübeck"));
            var pads = app.WaitFor("=== Pad zuordnen ===");
            Assert.Contains("> Büro Lübeck", pads);
            Assert.DoesNotContain("> Empfang", pads);
        }

        [Fact]
        public void CustomerWithOnlyHiddenBranchesGetsNoBranchAlert()
        {
            using var app = new AppDriver();
            // This customer has only hidden branches, so an alert appears instead of the branch
            // sheet.
            app.SubmitLogin("buero@fahrschule-ohne-filiale.example");
            app.WaitFor("! Keine Filiale vorhanden");
        }

        [Fact]
        public void UserNameWithAtSignLogsInAgainstStaging()
        {
            using var app = new AppDriver();
            // A leading @ selects staging: the auth request goes to /staging, and the user name is
            // stored without the @.
            app.SubmitLogin("@" + AppDriver.User);
            app.WaitFor("! Filiale wählen");
            Assert.Contains("POST /staging/v1/auth 200 (staging)", app.Server.Requests);
            Assert.Equal(AppDriver.User, Preferences.Get("username", ""));
        }

        [Fact]
        public void PickedPadOpensTheMainPageAlsoAfterRestart()
        {
            using var app = new AppDriver();
            app.Login(pad: "Theorieraum");
            Assert.Contains("wählen Sie zur Unterschrift Theorieraum aus.", app.WaitFor("Pad verbunden"));
            Assert.Equal(AppDriver.Theorieraum, Preferences.Get("padId", ""));

            // After a restart, the stored padId opens the pad's main page directly.
            app.Start();
            app.WaitFor("=== Theorieraum ===");
        }

        [Fact]
        public void NewPadIsPromptedUntilItsNameIsNewAtTheBranch()
        {
            using var app = new AppDriver();
            app.SubmitLogin();
            app.Answer("Filiale wählen", "HH - Hamburg");
            app.Tap("[Neues Pad zuordnen]");
            // Cancelling the prompt closes it without an alert. A blank name and then an existing
            // name are refused before Werkstatt is accepted.
            app.Answer("Neues Pad zuordnen: Name des neuen Pads:", "Abbrechen");
            Assert.DoesNotContain("! ", app.Display);

            app.Tap("[Neues Pad zuordnen]");
            app.Answer("Neues Pad zuordnen", " ");
            app.Answer("Pad-Name erforderlich", "OK");
            app.Answer("Neues Pad zuordnen", "Empfang");
            app.Answer("Anlegen des Pads fehlgeschlagen", "OK");
            app.Answer("Neues Pad zuordnen", "Werkstatt");
            app.WaitFor("=== Werkstatt ===");
            Assert.Contains(app.Run(() => app.Server.Requests.ToList()), r => r == "POST /v1/unterschriften/pad 200");
            Assert.NotEqual("00000000-0000-0000-0000-000000000000", Preferences.Get("padId", ""));
        }

        [Fact]
        public void AuthResponseIsStoredOnlyWhenItCarriesAToken()
        {
            using var app = new AppDriver(start: false);
            // A null response gives an error text. An error message is returned even when a token
            // comes with it, and nothing is stored. A response without an error returns null and
            // stores the token, expiry, customer, client and user name.
            Assert.NotNull(FSMOnline.processAuthResponse("u", null));
            Assert.Equal("Gesperrt", FSMOnline.processAuthResponse("u", new AuthResponse { Token = "t", ErrorMessage = "Gesperrt" }));
            Assert.False(Preferences.ContainsKey("token"));

            Assert.Null(FSMOnline.processAuthResponse("u", new AuthResponse { Token = "t", ExpiresAt = 1800000000, CustomerId = 7, ClientId = 2 }));
            Assert.Equal("t", Preferences.Get("token", ""));
            Assert.Equal(1800000000, Preferences.Get("tokenExpiresAt", 0));
            Assert.Equal(7, Preferences.Get("customerId", 0));
            Assert.Equal(2, Preferences.Get("clientId", 0));
            Assert.Equal("u", Preferences.Get("username", ""));
        }
    }
}
