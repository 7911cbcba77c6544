using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Reflection;
using Android.Content;
using Azure.Messaging.ServiceBus;
using Sign.Services;
using Sign.Views;
using Xamarin.Forms;
using Sign.Droid;
using Sign.Server;
using Xamarin.Essentials;
using Xamarin.Forms.Platform.Android;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sign.Tests
{
    /// <summary>
    /// Starts the app as the example does, on a fresh data folder, against a server stand-in of its
    /// own, and drives it through the text screen. Servers stay up after a test, so that the bus
    /// clients of earlier tests stay connected to theirs and keep still.
    /// </summary>
    public sealed class AppDriver : IDisposable
    {
        public const string Empfang = "3f2a1c52-0000-4000-8000-000000000001";
        public const string Theorieraum = "3f2a1c52-0000-4000-8000-000000000002";
        public const string DemoPad = "3f2a1c52-0000-4000-8000-000000000004";
        public const string User = "buero@fahrschule-muster.example";

        MainLoop loop;
        Thread thread;

        public SignServer Server { get; }
        public MainActivity Activity { get; private set; }
        public string DataDir { get; } = Directory.CreateTempSubdirectory("sign-test").FullName;

        public AppDriver(bool start = true)
        {
            Environment.SetEnvironmentVariable("SIGN_DATA_DIR", DataDir);
            Server = new SignServer(FreePort(), Path.Combine(DataDir, "server"));
            Server.Start();
            Environment.SetEnvironmentVariable("SIGN_SERVER_URL", Server.Url);
            if (start)
                Start();
        }

        static int FreePort()
        {
            while (true)
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                var next = new TcpListener(IPAddress.Loopback, port + 1);
                try { next.Start(); next.Stop(); return port; }
                catch (SocketException) { }
            }
        }

        /// <summary>Starts the app again, as after quitting it; with a URI as an app link.</summary>
        public void Start(string link = null)
        {
            Quit();
            loop = new MainLoop();
            Activity = new MainActivity { Intent = link == null ? new Intent(Intent.ActionMain) : new Intent(Intent.ActionView, Android.Net.Uri.Parse(link)) };
            loop.Post(() => Activity.PerformCreate(null));
            thread = new Thread(loop.Run) { IsBackground = true };
            thread.Start();
        }

        public void Quit()
        {
            if (loop == null)
                return;
            Run(EndProcess);
            loop.Quit();
            thread.Join();
            loop = null;
        }

        /// <summary>
        /// As Android ends the app's process: the main page's bus client closes and nothing of the
        /// old page reconnects.
        /// </summary>
        static int EndProcess()
        {
            if (Application.Current.MainPage is NavigationPage navigation && navigation.RootPage is MainPage page)
            {
                var flags = BindingFlags.NonPublic | BindingFlags.Instance;
                typeof(MainPage).GetField("blnConnected", flags).SetValue(page, false);
                var bus = typeof(MainPage).GetField("busProvider", flags).GetValue(page);
                if (bus != null)
                    ((ServiceBusClient)typeof(BusProvider).GetField("client", flags).GetValue(bus)).DisposeAsync();
            }
            return 0;
        }

        public T Run<T>(Func<T> action) => loop.Invoke(action);

        public void Run(Action<Screen> action) => loop.Invoke(() => { action(Screen.Current); return 0; });

        public string Display => Run(() => Screen.Current.Render());

        /// <summary>Waits until the screen shows the text, and gives the screen.</summary>
        public string WaitFor(string text, int seconds = 30)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            string screen;
            while (!(screen = Display).Contains(text))
            {
                if (DateTime.Now > until)
                    throw new Xunit.Sdk.XunitException("Nicht erschienen: " + text + "\n" + screen);
                Thread.Sleep(100);
            }
            return screen;
        }

        public void WaitForRequest(string request, int count = 1)
        {
            var until = DateTime.Now.AddSeconds(30);
            while (Run(() => Server.Requests.Count(r => r.StartsWith(request))) < count)
            {
                Assert.True(DateTime.Now < until, "Keine Anfrage " + request);
                Thread.Sleep(100);
            }
        }

        /// <summary>Number of the first screen line that holds the text.</summary>
        public int Number(string text)
        {
            var line = WaitFor(text).Split('\n').First(l => l.Contains(text));
            return int.Parse(line.Substring(0, line.IndexOf('.')));
        }

        public void Tap(string text) { var n = Number(text); Run(s => s.Tap(n)); }
        public void Type(string entry, string text) { var n = Number(entry); Run(s => s.Type(n, text)); }
        public void Sign() { var n = Number("Unterschriftenfeld"); Run(s => s.Sign(n)); }
        public void Answer(string question, string answer) { WaitFor("! " + question); Run(s => s.Answer(answer)); }

        public void SubmitLogin(string user = User, string password = "geheim")
        {
            Type("E-Mail-Adresse", user);
            Type("Passwort", password);
            Tap("[Anmelden]");
        }

        /// <summary>Logs in and picks the pad of the branch.</summary>
        public void Login(string user = User, string password = "geheim", string branch = "HH - Hamburg", string pad = "Empfang")
        {
            SubmitLogin(user, password);
            Answer("Filiale wählen", branch);
            Tap("> " + pad);
            WaitFor("=== " + pad);
        }

        /// <summary>Logs in with the Empfang pad and waits for the bus connection.</summary>
        public static AppDriver Connected()
        {
            var app = new AppDriver();
            app.Login();
            app.WaitForRequest("GET /v1/unterschriften/connectionstring/");
            Thread.Sleep(1000);
            return app;
        }

        /// <summary>Goes through a job without consents and privacy signature and sends it.</summary>
        public void SignDocument(string signee)
        {
            WaitFor("Unterschrift von " + signee);
            Tap("[Beginnen]");
            WaitFor("=== Dokument prüfen");
            Tap("[Nächster Schritt]");
            Sign();
            Tap("[Nächster Schritt]");
            Tap("[Fertigstellen]");
        }

        public void CompleteProcess(string signee)
        {
            SignDocument(signee);
            Tap("[Beenden]");
        }

        /// <summary>What the stand-ins print (shares, the browser) while the action runs.</summary>
        public static string Printed(Action action)
        {
            var console = Console.Out;
            var printed = new StringWriter();
            Console.SetOut(TextWriter.Synchronized(printed));
            try { action(); }
            finally { Console.SetOut(console); }
            return printed.ToString();
        }

        public void Dispose() => Quit();
    }
}
