/*
 * Tests of the signing process: a full run through consents, document review, signature, privacy
 * signature and a second signee; shorter runs without consents; a failed send and its retry; the
 * demo contract; and the image and manager rules underneath. The full run checks the PNG files the
 * server stored, which must be 677×151 with the drawing centred. The other runs check the screen
 * text and the requests the server recorded.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Sign.Droid.Services;
using Sign.Models;
using Sign.Models.FSMOnline;
using Sign.Services;
using Sign.Views.DocProcess;
using SkiaSharp;
using Xunit;

namespace Sign.Tests
{
    public class DocProcessTests
    {
        /// <summary>The box of the drawn pixels is centred in a 677×151 picture.</summary>
        static void AssertCentredSignature(string path)
        {
            using var bitmap = SKBitmap.Decode(path);
            Assert.Equal((677, 151), (bitmap.Width, bitmap.Height));
            // Every pixel with any alpha counts as drawn. The left gap minus the right gap must
            // lie within 2: drawn x from 100 to 575 gives 100 − (676 − 575) = −1.
            var drawn = (from x in Enumerable.Range(0, 677) from y in Enumerable.Range(0, 151) where bitmap.GetPixel(x, y).Alpha > 0 select (x, y)).ToList();
            Assert.InRange(drawn.Min(p => p.x) - (676 - drawn.Max(p => p.x)), -2, 2);
            Assert.InRange(drawn.Min(p => p.y) - (150 - drawn.Max(p => p.y)), -2, 2);
            // A transparent corner shows the picture has no opaque background.
            Assert.Equal(0, bitmap.GetPixel(0, 0).Alpha);
        }

        [Fact]
        public void FullProcessWithConsentsPrivacySignatureAndASecondSignee()
        {
            using var app = AppDriver.Connected();
            // Two signees, with consents and a privacy signature both on, so every step appears.
            var job = app.Server.CreateJob(AppDriver.Empfang, new[] { "Max", "Erika" }, true, true);
            app.WaitFor("Unterschrift von Max");
            app.Tap("[Beginnen]");
            var consents = app.WaitFor("=== Einwilligungen ===");
            // Next stays disabled, and the terms prompt shows, until the required switch is turned
            // on.
            Assert.Contains("[Nächster Schritt] (deaktiviert)", consents);
            Assert.Contains("Ohne Zustimmung zu den AGB", consents);
            app.Tap("Schalter: aus");
            Assert.DoesNotContain("Ohne Zustimmung zu den AGB", app.WaitFor("[Nächster Schritt]\n"));
            app.Tap("[Nächster Schritt]");

            var page = app.WaitFor("=== Dokument prüfen ===").Split('\n').First(l => l.Contains("Bild:"));
            // The document page appears as an image of 800×2264 pixels.
            Assert.EndsWith(" 800x2264", page);
            app.Tap("[Nächster Schritt]");

            app.WaitFor("=== Unterschreiben ===");
            Assert.Contains("Unterschrift von Max", app.Display);
            // Tapping Next before signing must not advance. Resetting the signature disables Next
            // again until a new signature is drawn.
            app.Tap("[Nächster Schritt]");
            app.Sign();
            app.Tap("[Zurücksetzen]");
            app.WaitFor("[Nächster Schritt] (deaktiviert)");
            app.Sign();
            app.Tap("[Nächster Schritt]");
            app.WaitFor("=== Hinweise zum Datenschutz ===");
            app.Sign();
            app.Tap("[Nächster Schritt]");
            app.Tap("[Fertigstellen]");
            var done = app.WaitFor("Dokument erstellt");
            Assert.Contains("Die nächste Unterschrift wird benötigt von:", done);
            Assert.Contains("Erika", done);
            app.Tap("[Beenden]");
            app.WaitFor("[Einstellungen]");

            // The first entry pairs the signature with the privacy signature id. Both PNGs and the
            // file of consent ids are read from the server folder.
            var (signature, privacy) = job.Signatures[0];
            AssertCentredSignature(Path.Combine(app.Server.Folder, signature.SignatureId + ".png"));
            AssertCentredSignature(Path.Combine(app.Server.Folder, privacy + ".png"));
            Assert.Equal(new[] { "e-1", "e-2" }, JsonConvert.DeserializeObject<string[]>(File.ReadAllText(Path.Combine(app.Server.Folder, "einwilligungen-" + signature.SignatureId + ".json"))));
        }

        [Fact]
        public void JobWithoutConsentsGoesFromDocumentToSignatureToConfirmation()
        {
            using var app = AppDriver.Connected();
            app.Server.CreateJob(AppDriver.Empfang, new[] { "Max" }, false, false);
            app.CompleteProcess("Max");
            app.WaitFor("[Einstellungen]");
            // The last request fetches the job, and a job without consents makes no consent or
            // form request.
            Assert.Contains("GET /v1/unterschriften/", app.Server.Requests.Last());
            Assert.DoesNotContain(app.Server.Requests, r => r.Contains("einwilligungen") || r.Contains("formulare"));
        }

        [Fact]
        public void FailedSendingShowsTheErrorAndCanBeRetried()
        {
            using var app = AppDriver.Connected();
            var job = app.Server.CreateJob(AppDriver.Empfang, new[] { "Max" }, false, false);
            // With an upload error set, the send fails and the error text is shown; clearing the
            // error lets Fertigstellen retry.
            job.UploadError = "Speicher voll";
            app.SignDocument("Max");
            var failed = app.WaitFor("Auftrag konnte nicht verarbeitet werden (Speicher voll)");
            Assert.Contains("[Zurück]", failed);
            // The first four taps on the error share nothing, and the fifth shares the log file.
            // The retry then succeeds and, with a single signee, names no next one.
            Assert.DoesNotContain("[Teilen]", AppDriver.Printed(() => { for (int i = 0; i < 4; i++) app.Tap("Auftrag konnte nicht"); }));
            Assert.Contains("[Teilen] Protokoll: " + Path.Combine(app.DataDir, "cache", "log.txt"), AppDriver.Printed(() => app.Tap("Auftrag konnte nicht")));

            job.UploadError = null;
            app.Tap("[Fertigstellen]");
            Assert.DoesNotContain("nächste Unterschrift", app.WaitFor("Dokument erstellt"));
        }

        [Fact]
        public void DemoContractRunsOnTheDemoFileAndSendsNothing()
        {
            using var app = new AppDriver();
            // The demo account and pad run the demo contract: the PDF is fetched from
            // /sign/demo-contract.pdf and no signature is posted.
            app.Login("demo@fahrschule-demo.example", "demo", "DE - Demo", "Demo-Pad");
            app.Tap("[Mustervertrag]");
            app.SignDocument("Fahrschüler");
            app.WaitFor("[Mustervertrag]");
            Assert.Contains("GET /sign/demo-contract.pdf 200", app.Server.Requests);
            Assert.DoesNotContain(app.Server.Requests, r => r.StartsWith("POST /v1/unterschriften/"));
        }

        [Fact]
        public void ImageServiceMeasuresFitsAndCentres()
        {
            // Fitting 400×200 into 300×300 keeps the ratio and gives 300×150. A file that is not
            // an image measures Size.Zero. Centring into 677×151 must place the blue block in the
            // middle.
            var service = new ImageService();
            var folder = Directory.CreateTempSubdirectory().FullName;
            using var image = new SKBitmap(400, 200);
            image.Erase(SKColors.Blue);
            var png = Path.Combine(folder, "bild.png");
            File.WriteAllBytes(png, image.Encode(SKEncodedImageFormat.Png, 100).ToArray());
            File.WriteAllText(Path.Combine(folder, "text.png"), "kein Bild");

            Assert.Equal(new Xamarin.Forms.Size(400, 200), service.GetImageSize(png));
            Assert.Equal(Xamarin.Forms.Size.Zero, service.GetImageSize(Path.Combine(folder, "text.png")));
            using var resized = SKBitmap.Decode(service.ResizeImage(File.OpenRead(png), 300, 300));
            Assert.Equal((300, 150), (resized.Width, resized.Height));
            var centred = Path.Combine(folder, "zentriert.png");
            using (var file = File.Create(centred))
                service.CenterImage(File.OpenRead(png), 677, 151).CopyTo(file);
            AssertCentredSignature(centred);
        }

        [Fact]
        public async Task RulesOfConsentsNextSigneeAndSendErrors()
        {
            using var app = new AppDriver(start: false);
            // ShowUnselectedPrompt needs both a required consent and a non-empty prompt.
            ConsentPage.ConsentDisplayItem Item(bool required, string prompt) => new() { Consent = new Consent { Required = required, UnselectedPrompt = prompt } };
            Assert.True(Item(true, "Pflicht").ShowUnselectedPrompt);
            Assert.False(Item(true, "").ShowUnselectedPrompt);
            Assert.False(Item(false, "Hinweis").ShowUnselectedPrompt);

            var manager = new DocProcessManager(new SignServiceBusMessage { JobId = "j", SignatureId = "s" }, success => { });
            manager.SetSignature(new MemoryStream(new byte[] { 1 }));
            // The server URL now points where the send gets no answer, so SendSignaturesAsync
            // throws the no-response message.
            Environment.SetEnvironmentVariable("SIGN_SERVER_URL", "http://127.0.0.1:9");
            Assert.Equal("Keine Antwort vom Server", (await Assert.ThrowsAsync<Exception>(manager.SendSignaturesAsync)).Message);
            // A message without further signees yields no next signee.
            Assert.Null(manager.GetNextSignee());
        }
    }
}
