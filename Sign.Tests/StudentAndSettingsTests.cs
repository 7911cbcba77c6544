/*
 * Tests of student links and the settings page. A link opens the signing process over whatever
 * page is showing. When the process ends, the app returns to login and clears the student
 * preferences; if the link names a calling source, the app also moves to the background. Settings
 * show the login data, unlock the log after taps on the icon, and reset either the log or the pad.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Sign.Services;
using Xamarin.Essentials;
using Xunit;

namespace Sign.Tests
{
    public class StudentAndSettingsTests
    {
        [Fact]
        public void StudentLinkSignsOverTheLoginPageAndClearsPreferences()
        {
            using var app = new AppDriver();
            app.WaitFor("=== Anmeldung ===");
            var link = app.Server.CreateStudentLink(app.Server.CreateJob(AppDriver.Empfang, new[] { "Max" }, false, false));
            app.Run(s => s.Link(link));
            app.SignDocument("Max");
            // After the student signs, the app returns to login and removes studentToken; without
            // a calling source it stays in front.
            app.WaitFor("Dein Dokument wurde erfolgreich unterschrieben");
            app.Tap("[Beenden]");
            app.WaitFor("=== Anmeldung ===");
            Thread.Sleep(500);
            Assert.False(Preferences.ContainsKey("studentToken"));
            Assert.False(app.Activity.IsInBackground);
        }

        [Fact]
        public void StudentLinkWithStagingAndCallingAppGoesBackAfterwards()
        {
            using var app = new AppDriver();
            var link = app.Server.CreateStudentLink(app.Server.CreateJob(AppDriver.Empfang, new[] { "Max" }, false, false));
            // The added /staging/bkf segments select staging and a calling source, so the send
            // goes to staging and the app is sent to the background at the end.
            app.Run(s => s.Link(link + "/staging/bkf"));
            app.CompleteProcess("Max");
            app.WaitFor("=== Anmeldung ===");
            Assert.True(app.Activity.IsInBackground);
            Assert.Contains(app.Server.Requests, r => r.StartsWith("POST /staging/v1/unterschriften/") && r.EndsWith("(staging)"));
        }

        [Fact]
        public void StudentJobWithTwoSigneesStartsAgainForTheSecond()
        {
            using var app = new AppDriver();
            var link = app.Server.CreateStudentLink(app.Server.CreateJob(AppDriver.Empfang, new[] { "Max", "Erika" }, false, false));
            app.Run(s => s.Link(link));
            app.CompleteProcess("Max");
            app.WaitFor("Unterschrift von Erika");
            // The job is fetched by token once per signee, so finishing Max's part loads it again
            // for Erika.
            Assert.Equal(2, app.Server.Requests.Count(r => r.StartsWith("GET /v1/unterschriften/token/" + link.Split('/').Last())));
        }

        [Fact]
        public void LinkNeedsThreeSegmentsAndTheLastCallingSourceWins()
        {
            using var app = new AppDriver();
            app.WaitFor("=== Anmeldung ===");
            Preferences.Set("hardwareId", "bleibt");
            // A link with too few segments is ignored, so hardwareId keeps its value.
            app.Run(s => s.Link("https://app.signpad.example/sign/kurz"));
            Thread.Sleep(500);
            Assert.Equal("bleibt", Preferences.Get("hardwareId", ""));

            var link = app.Server.CreateStudentLink(app.Server.CreateJob(AppDriver.Empfang, new[] { "Max" }, false, false));
            // With /max/bkf appended, the last segment becomes the calling source, and the valid
            // link removes hardwareId.
            app.Run(s => s.Link(link + "/max/bkf"));
            app.WaitFor("Unterschrift von Max");
            Assert.Equal("bkf", Preferences.Get("callingSource", ""));
            Assert.False(Preferences.ContainsKey("hardwareId"));
        }

        [Fact]
        public void SettingsShowTheLoginAndResetLogOrPad()
        {
            using var app = AppDriver.Connected();
            var log = Path.Combine(app.DataDir, "cache", "log.txt");
            var queue = Path.Combine(app.DataDir, "files", "queue.json");
            app.Tap("[Einstellungen]");
            var settings = app.WaitFor("Kundennummer: 10001");
            Assert.Contains("Version 1.0.0", settings);
            Assert.DoesNotContain("Testumgebung aktiviert", settings);
            // Five taps on the icon do not unlock the log, and one more shows the log entry.
            for (int i = 0; i < 5; i++)
                app.Tap("Bild: settingsappicon.png");
            Assert.DoesNotContain("[Übertragungsprotokoll]", app.Display);
            app.Tap("Bild: settingsappicon.png");
            Assert.Contains("[Teilen] Protokoll: " + log, AppDriver.Printed(() => app.Tap("[Übertragungsprotokoll]")));
            // Resetting the log deletes log.txt but leaves the queue file.
            File.WriteAllText(queue, "[]");
            app.Tap("[Protokoll zurücksetzen]");
            Assert.False(File.Exists(log));
            Assert.True(File.Exists(queue));
            app.Tap("[Übertragungsprotokoll]");
            app.Answer("Protokoll: Es ist kein Protokoll vorhanden.", "OK");
            app.Tap("[Schließen]");
            app.WaitFor("[Einstellungen]");

            // With showLog removed and staging switched on, settings show the staging notice and
            // the log entry again.
            Preferences.Remove("showLog");
            Preferences.Set("useStagingService", true);
            app.Tap("[Einstellungen]");
            app.WaitFor("Testumgebung aktiviert");
            app.WaitFor("[Übertragungsprotokoll]");
            // Resetting the pad after confirmation returns to login, removes padId and deletes the
            // queue file.
            app.Tap("[Zurücksetzen]");
            app.Answer("Pad zurücksetzen", "Zurücksetzen");
            app.WaitFor("=== Anmeldung ===");
            Assert.False(Preferences.ContainsKey("padId"));
            Assert.False(File.Exists(queue));
        }

        [Fact]
        public void LogPastFiveMegabytesIsResetAtStart()
        {
            using var app = new AppDriver(start: false);
            var log = Path.Combine(FileSystem.CacheDirectory, "log.txt");
            // A file of exactly 5 MiB is kept, because only a larger one is reset. One logged line
            // then pushes it past the limit, so the next start must reset it.
            File.WriteAllBytes(log, new byte[5 * 1024 * 1024]);
            LoggingService.ResetLogfileIfTooLarge();
            Assert.True(File.Exists(log));

            LoggingService.Log("Test.Log: eine Zeile");
            Assert.EndsWith("Test.Log: eine Zeile\n", File.ReadAllText(log));
            app.Start();
            app.WaitFor("=== Anmeldung ===");
            bool TooLarge() => File.Exists(log) && new FileInfo(log).Length > 5 * 1024 * 1024;
            // The size is polled for up to about five seconds after the login page shows.
            for (int i = 0; i < 50 && TooLarge(); i++)
                Thread.Sleep(100);
            Assert.False(TooLarge());
        }
    }
}
