/*
 * Checks the first page: a fresh install opens the login form, and once padId and padName are
 * stored, a restart opens that pad's main page.
 */
using Xamarin.Essentials;
using Xunit;

namespace Sign.Tests
{
    public class StartTests
    {
        [Fact]
        public void OpensLoginOnFreshInstallAndMainPageWithStoredPad()
        {
            using var app = new AppDriver();
            var screen = app.WaitFor("=== Anmeldung ===");
            Assert.Contains("Eingabe (E-Mail-Adresse)", screen);
            Assert.Contains("Eingabe (Passwort)", screen);
            Assert.Contains("[Anmelden]", screen);

            Preferences.Set("padId", AppDriver.Theorieraum);
            Preferences.Set("padName", "Theorieraum");
            app.Start();
            app.WaitFor("=== Theorieraum ===");
        }
    }
}
