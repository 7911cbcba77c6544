/*
 * Carries one signing job from loading to the end. It is built from a ready bus message or from a
 * student token, which is stored so that FSMOnline.Request authorises with it. LoadAsync has to
 * run first: it fetches a student's job, the form's consents and the document, and renders the PDF
 * to one PNG for the pages. The pages then hand in consents and signature images,
 * SendSignaturesAsync uploads them and records the next unsigned signee, and DocProcessCompleted
 * uses that signee to start the next process or call the callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PDFtoImage;
using Sign.Models;
using Sign.Models.FSMOnline;
using Sign.Services.FileDownload;
using SkiaSharp;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Sign.Services
{
    /// <summary>
    /// Carries one signing job through the document process: loads it, keeps what the pages
    /// collect, sends the signatures and reports the end to whoever started it.
    /// </summary>
    public class DocProcessManager
    {
        public const string DemoContractJobId = "8a6ed771-27e3-4133-87f3-6a438e7fea83";

        /// <summary>
        /// Given by the pad constructor, or fetched by LoadAsync from the student token; until then
        /// it is null, which the getters using ?. tolerate.
        /// </summary>
        SignServiceBusMessage message;
        readonly string studentToken;
        readonly Action<bool> completed;
        /// <summary>
        /// Set only by the student constructor; DocProcessCompleted calls it only in a student
        /// process.
        /// </summary>
        readonly Action startNextProcess;

        /// <summary>
        /// Stays empty unless the job asks for consents; StartPage uses its count to choose the
        /// consent page.
        /// </summary>
        List<Consent> consents = new List<Consent>();
        List<string> selectedConsents = new List<string>();
        byte[] signature;
        byte[] privacyConsentSignature;
        string pngPath;
        /// <summary>
        /// Signee of the first unsigned signature after sending; null before that, when everyone
        /// has signed, or when the lookup gave no answer.
        /// </summary>
        string nextSignee;

        /// <summary>
        /// The size the signature pages centre signatures into.
        /// </summary>
        public Size SignatureSize { get; } = new Size(677, 151);

        public DocProcessManager(SignServiceBusMessage message, Action<bool> completed)
        {
            this.message = message;
            this.completed = completed;
        }

        public DocProcessManager(string studentToken, Action<bool> completed, Action startNextProcess)
        {
            this.studentToken = studentToken;
            this.completed = completed;
            this.startNextProcess = startNextProcess;
            // FSMOnline.Request prefers this key over the pad's token, so every later request
            // sends the student's token.
            Preferences.Set("studentToken", studentToken);
        }

        /// <summary>
        /// Fetches a student's job, the consents of the form and the document, and draws its pages
        /// into one PNG.
        /// </summary>
        public async Task LoadAsync()
        {
            if (GetIsStudentProcess())
            {
                // Request returns null both on a failed call and on an unreadable body, so both
                // end in the not-found message.
                message = await FSMOnline.Request<SignServiceBusMessage>(FSMOnline.Methods.GET, "unterschriften/token/" + studentToken);
                if (message == null || message.JobId == null)
                    throw new Exception("Der Auftrag wurde nicht gefunden.");
            }
            LoggingService.Log("DocProcessManager.LoadAsync: job " + message.JobId);

            if (message.Consents)
            {
                consents = await FSMOnline.Request<List<Consent>>(FSMOnline.Methods.GET, "formulare/" + message.FormId + "/einwilligungen");
                if (consents == null)
                    throw new Exception("Die Einwilligungen konnten nicht geladen werden.");
            }

            // Fixed names in the cache folder, so each load overwrites the previous job's document
            // and image.
            var pdfPath = Path.Combine(FileSystem.CacheDirectory, "document.pdf");
            await FileDownloader.DownloadAsync(message.FileUrl, pdfPath);
            pngPath = Path.Combine(FileSystem.CacheDirectory, "document.png");
            await Task.Run(() => DrawPages(pdfPath, pngPath));
        }

        /// <summary>
        /// Renders every page with RenderOptions(100) and stacks the pages top to bottom on a white
        /// canvas as wide as the widest page. For example, pages of 800×1100 and 600×1100 give an
        /// 800×2200 PNG, with the narrower page left-aligned and white to its right.
        /// </summary>
        static void DrawPages(string pdfPath, string pngPath)
        {
            List<SKBitmap> pages;
            using (var pdf = File.OpenRead(pdfPath))
                pages = Conversion.ToImages(pdf, false, null, new RenderOptions(100)).ToList();
            using (var surface = SKSurface.Create(new SKImageInfo(pages.Max(p => p.Width), pages.Sum(p => p.Height))))
            {
                surface.Canvas.Clear(SKColors.White);
                float top = 0;
                foreach (var page in pages)
                {
                    surface.Canvas.DrawBitmap(page, 0, top);
                    top += page.Height;
                    page.Dispose();
                }
                using (var image = surface.Snapshot())
                using (var data = image.Encode(SKEncodedImageFormat.Png, 100))
                using (var file = File.Create(pngPath))
                    data.SaveTo(file);
            }
        }

        public bool GetIsDemoContract() => message?.JobId == DemoContractJobId;

        public bool GetIsStudentProcess() => studentToken != null;

        public List<Consent> GetConsents() => consents;

        public void SetSelectedConsents(List<string> selected) => selectedConsents = selected;

        public string GetPngPath() => pngPath;

        public string GetSignatureCaptionText() => "Unterschrift von " + message?.Signee;

        /// <summary>
        /// Copies the stream from its current position to its end; this method does not dispose the
        /// stream.
        /// </summary>
        public void SetSignature(Stream image) => signature = ReadAll(image);

        public void SetPrivacyConsentSignature(Stream image) => privacyConsentSignature = ReadAll(image);

        static byte[] ReadAll(Stream image)
        {
            using (var bytes = new MemoryStream())
            {
                image.CopyTo(bytes);
                return bytes.ToArray();
            }
        }

        /// <summary>
        /// SendSignaturesAsync uses the same test to decide whether to upload the second image.
        /// </summary>
        public bool GetShouldShowPrivacyConsentSignatureStep() => !string.IsNullOrEmpty(message?.PrivacySignatureId);

        /// <summary>
        /// Uploads the signature, the privacy signature and the selected consents, then looks up
        /// who signs next; throws with the server's message when a step fails.
        /// </summary>
        public async Task SendSignaturesAsync()
        {
            // Send throws at the first error, so a rejected main signature stops the privacy
            // signature and the consents from being sent.
            await Send("unterschriften/" + message.SignatureId + "/bild", signature);
            if (GetShouldShowPrivacyConsentSignatureStep())
                await Send("unterschriften/" + message.PrivacySignatureId + "/bild", privacyConsentSignature);
            if (message.Consents)
                await Send("unterschriften/einwilligungen", new SendSignature { Id = message.SignatureId, SelectedConsents = selectedConsents.ToArray() });

            var signatures = await FSMOnline.Request<List<GetSignatureResponseItem>>(FSMOnline.Methods.GET, "unterschriften/" + message.JobId);
            // A failed lookup leaves nextSignee null, just as a finished job does, so
            // DocProcessCompleted then ends instead of continuing.
            nextSignee = signatures?.FirstOrDefault(x => !x.Signed)?.Signee;
            LoggingService.Log("DocProcessManager.SendSignaturesAsync: sent, next signee: " + nextSignee);
        }

        /// <summary>
        /// Turns a missing answer, or the first response entry with an error message, into an
        /// exception; an answer without a Responses list counts as success.
        /// </summary>
        static async Task Send(string path, object body)
        {
            var response = await FSMOnline.Request<SignatureCreateResponse>(FSMOnline.Methods.POST, path, body);
            if (response == null)
                throw new Exception("Keine Antwort vom Server");
            var error = response.Responses?.FirstOrDefault(x => !string.IsNullOrEmpty(x.ErrorMessage));
            if (error != null)
                throw new Exception(error.ErrorMessage);
        }

        /// <summary>
        /// The next unsigned signee after sending, else null.
        /// </summary>
        public string GetNextSignee() => nextSignee;

        /// <summary>
        /// Ends the process. A student's job with another signee goes on with the next one on
        /// this device; a student who came from a calling app is sent back to it.
        /// </summary>
        public void DocProcessCompleted(bool success = true)
        {
            LoggingService.Log("DocProcessManager.DocProcessCompleted: success=" + success);
            if (success && GetIsStudentProcess())
            {
                // Another signee continues on this device, and completed is not called in that
                // case.
                if (nextSignee != null)
                {
                    startNextProcess();
                    return;
                }
                var callingSource = Preferences.Get("callingSource", "");
                if (callingSource == "max" || callingSource == "bkf")
                    DependencyService.Get<IMinimizeAppService>().MinimizeApp();
            }
            completed(success);
        }
    }
}
