/*
 * Tests of the bus side of the app: refreshing the token before connecting, which incoming jobs
 * open a process, restoring an interrupted job, skipping a completed duplicate, reconnecting, and
 * the queue file. Most tests begin with AppDriver.Connected, which logs in with the Empfang pad
 * and waits for the connection string request. They then change Preferences or the server and call
 * Start, so the next start reads the change.
 */
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using Sign.Models;
using Sign.Services;
using Xamarin.Essentials;
using Xunit;

namespace Sign.Tests
{
    public class BusTests
    {
        [Fact]
        public void ExpiredTokenIsRefreshedBeforeConnectingAndARefusedOneLogsOut()
        {
            using var app = AppDriver.Connected();
            // An expiry of 0 lies in the past, so the restart must refresh the token first, and
            // the connection string is then requested a second time.
            Preferences.Set("tokenExpiresAt", 0);
            app.Start();
            app.WaitForRequest("POST /v1/auth/refresh 200");
            app.WaitForRequest("GET /v1/unterschriften/connectionstring/", 2);
            app.WaitFor("1. Pad verbunden");

            Preferences.Set("tokenExpiresAt", 0);
            // The refresh is refused with this hardware id, so the app logs out: it shows the
            // alert, returns to the login page and removes padId.
            Preferences.Set("hardwareId", "anderes-geraet");
            app.Start();
            app.Answer("Anmeldung abgelaufen", "OK");
            app.WaitFor("=== Anmeldung ===");
            Assert.False(Preferences.ContainsKey("padId"));
        }

        [Fact]
        public void OnlyExistingJobsOfThisPadOpenTheProcess()
        {
            using var app = AppDriver.Connected();
            // The app is stopped while the Theorieraum message and the deleted Empfang job are
            // prepared, so both are waiting when it starts again.
            app.Quit();
            var other = app.Server.NextMessage(app.Server.CreateJob(AppDriver.Theorieraum, new[] { "Anna" }, false, false));
            // A Theorieraum job's message is published for the Empfang pad, and the app must
            // reject it with a logged pad mismatch.
            app.Server.Broker.Publish("sign10001", AppDriver.Empfang, JsonConvert.SerializeObject(other));
            var deleted = app.Server.CreateJob(AppDriver.Empfang, new[] { "Bernd" }, false, false);
            deleted.Deleted = true;
            app.Start();
            app.Server.CreateJob(AppDriver.Empfang, new[] { "Clara" }, false, false);

            var screen = app.WaitFor("Unterschrift von Clara");
            app.WaitForRequest("GET /v1/unterschriften/" + deleted.JobId);
            // A single modal page, Clara's process, is open; neither the foreign job nor the
            // deleted job opened one.
            Assert.Equal(1, app.Run(() => Xamarin.Forms.Application.Current.MainPage.Navigation.ModalStack.Count));
            Assert.Contains("padId mismatch", File.ReadAllText(Path.Combine(FileSystem.CacheDirectory, "log.txt")));
        }

        [Fact]
        public void CancelledOrInterruptedJobIsRestored()
        {
            using var app = AppDriver.Connected();
            app.Server.CreateJob(AppDriver.Empfang, new[] { "Max" }, false, false);
            app.WaitFor("Unterschrift von Max");
            // Cancelling offers to continue the job, and continuing reopens the same job.
            app.Tap("[Abbrechen]");
            app.Tap("[Vorgang fortsetzen]");
            app.WaitFor("Unterschrift von Max");

            // A restart with the job still unfinished asks whether to continue. Yes reopens the
            // job, and No removes it from the queue file, which the last assertion reads from
            // disk.
            app.Start();
            app.Answer("Vorgang fortsetzen", "Ja");
            app.WaitFor("Unterschrift von Max");

            app.Start();
            app.Answer("Vorgang fortsetzen", "Nein");
            app.WaitFor("[Einstellungen]");
            Thread.Sleep(500);
            Assert.Null(new MessageQueueManager(Path.Combine(FileSystem.AppDataDirectory, "queue.json")).RestoreMessage());
        }

        [Fact]
        public void JobArrivedDuringAProcessFollowsAndACompletedOneIsNotProcessedAgain()
        {
            using var app = AppDriver.Connected();
            var first = app.Server.NextMessage(app.Server.CreateJob(AppDriver.Empfang, new[] { "Max" }, false, false));
            app.WaitFor("Unterschrift von Max");
            // Erika's job arrives while Max's process is open, so it must wait and follow once
            // Max's process is completed.
            app.Server.CreateJob(AppDriver.Empfang, new[] { "Erika" }, false, false);
            Thread.Sleep(1000);
            app.CompleteProcess("Max");
            app.CompleteProcess("Erika");

            // Max's first message is sent again after its process finished, so it must be logged
            // as a completed duplicate and must not reopen.
            app.Server.Broker.Publish("sign10001", AppDriver.Empfang, JsonConvert.SerializeObject(first));
            var log = Path.Combine(FileSystem.CacheDirectory, "log.txt");
            // The log is polled for up to about ten seconds (100 × 100 ms).
            for (int i = 0; i < 100 && !File.ReadAllText(log).Contains("duplicate message already exists in completedTasks"); i++)
                Thread.Sleep(100);
            Assert.Contains("duplicate message already exists in completedTasks", File.ReadAllText(log));
            Assert.DoesNotContain("Unterschrift von Max", app.Display);
        }

        [Fact]
        public void ReconnectsAfterAFailedConnectionStringAndWhenTheBrokerComesBack()
        {
            using var app = AppDriver.Connected();
            var token = Preferences.Get("token", "");
            // With an invalid token, the connection string request returns 401. After the token is
            // restored, the retry succeeds; the count of 2 includes Connected's earlier 200.
            Preferences.Set("token", "ungueltig");
            app.Start();
            app.WaitForRequest("GET /v1/unterschriften/connectionstring/" + AppDriver.Empfang + " 401");
            Preferences.Set("token", token);
            app.WaitForRequest("GET /v1/unterschriften/connectionstring/" + AppDriver.Empfang + " 200", 2);
            Thread.Sleep(1000);

            // While the broker is down, the screen shows the reconnecting state. Once it is back,
            // the pad reconnects and receives a new job.
            app.Server.Broker.Stop();
            app.WaitFor("Pad verbinden...");
            app.Server.Broker.Start();
            app.WaitFor("1. Pad verbunden");
            app.Server.CreateJob(AppDriver.Empfang, new[] { "Max" }, false, false);
            app.WaitFor("Unterschrift von Max");
        }

        [Fact]
        public void QueueFileKeepsOrderDuplicatesAndDeletions()
        {
            // MessageQueueManager is tested directly on a temp file, and fresh instances on the
            // same path show what was written.
            var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "queue.json");
            var queue = new MessageQueueManager(path);
            Assert.Null(queue.RestoreMessage());
            queue.AddToQueue(new SignServiceBusMessage { JobId = "a", SignatureId = "1" });
            queue.AddToQueue(new SignServiceBusMessage { JobId = "b", SignatureId = "1" });
            // Messages match on JobId and SignatureId together, so the same job with another
            // signature id is not found.
            Assert.True(new MessageQueueManager(path).CheckIfMessageAlreadyInQueue(new SignServiceBusMessage { JobId = "b", SignatureId = "1" }));
            Assert.False(queue.CheckIfMessageAlreadyInQueue(new SignServiceBusMessage { JobId = "b", SignatureId = "2" }));

            // DeleteMessage removes the head, so b comes next; after Clear, nothing is restored.
            queue.DeleteMessage();
            Assert.Equal("b", new MessageQueueManager(path).RestoreMessage().JobId);
            queue.Clear();
            Assert.Null(new MessageQueueManager(path).RestoreMessage());
        }
    }
}
