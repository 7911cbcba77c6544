/*
 * Sets the root page at launch from a stored "padId" preference, starts crash and analytics
 * reporting, and turns incoming app links into document processes. A link's path is split on '/';
 * its fourth element is the token, and the other segments set preferences for the staging service
 * and the calling source. The token goes to a DocProcessManager, which is shown modally through
 * StartPage. Its completion callback clears preferences and resets the shared static flag. Its
 * restart callback builds a fresh manager with the same token.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Sign.Services;
using Sign.Views;
using Sign.Views.DocProcess;
using Sign.Views.Login;
using SignaturePad.Forms;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Sign
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Application
    {
        /// <summary>
        /// Set true when a link starts a document process and false in the manager's completion
        /// callback; here it is read only for logging.
        /// </summary>
        static bool blnInStudentDocProcess = false;

        public App()
        {
            InitializeComponent();

            // A stored "padId" sends the user straight to MainPage; without it, all preferences
            // are cleared and login is shown.
            if (Preferences.ContainsKey("padId"))
                MainPage = new NavigationPage(new MainPage());
            else
            {
                Preferences.Clear();
                MainPage = new NavigationPage(new LoginPage());
            }
        }

        protected override void OnStart()
        {
            // Handle when your app starts

            AppCenter.Start("ios=YOUR_IOS_APP_SECRET;android=YOUR_ANDROID_APP_SECRET",
            typeof(Analytics), typeof(Crashes));

            // Crash reports are sent without asking the user each time.
            Crashes.NotifyUserConfirmation(UserConfirmation.AlwaysSend);

            // Log trimming runs on a background thread so startup does not wait for it.
            Task.Run(() => {
                LoggingService.ResetLogfileIfTooLarge();
            });
        }

        protected override void OnAppLinkRequestReceived(Uri uri)
        {
            LoggingService.Log("App.OnAppLinkRequestReceived: " + uri.AbsoluteUri);

            if (blnInStudentDocProcess)
            {
                LoggingService.Log("App.OnAppLinkRequestReceived: blnInStudentDocProcess=" + blnInStudentDocProcess.ToString() + ", cancelling previous StudentDocProcess");
            }

            // AbsolutePath begins with '/', so element 0 is empty: "/a/b/XYZ" splits to ["", "a",
            // "b", "XYZ"], giving the token "XYZ". Paths with fewer segments leave the token
            // empty, and the link is ignored.
            var parts = uri.AbsolutePath?.Split('/');
            var lastSegment = "";
            if (parts != null && parts.Length >= 4)
            {
                lastSegment = parts[3];
            }

            LoggingService.Log("App.OnAppLinkRequestReceived: token extracted: " + lastSegment);

            if (lastSegment != null && lastSegment.Length > 0)
            {
                blnInStudentDocProcess = true;

                // This removes all earlier state, "padId" included, before the flags from this
                // link are stored.
                Preferences.Clear();

                if (Preferences.ContainsKey("callingSource"))
                    Preferences.Remove("callingSource");

                // Every segment is checked, the token included; if both "max" and "bkf" appear,
                // the later one sets "callingSource".
                foreach (var strPart in parts)
                {
                    switch (strPart)
                    {
                        case "staging":
                            Preferences.Set("useStagingService", true);
                            LoggingService.Log("App.OnAppLinkRequestReceived: /staging parameter detected, using staging service for queries");
                            break;
                        case "max":
                            Preferences.Set("callingSource", "max");
                            LoggingService.Log("App.OnAppLinkRequestReceived: /max parameter detected, sneding user back to max app when completed");
                            break;
                        case "bkf":
                            Preferences.Set("callingSource", "bkf");
                            LoggingService.Log("App.OnAppLinkRequestReceived: /bkf parameter detected, sneding user back to bkf app when completed");
                            break;
                    }
                }

                LoggingService.Log("App.OnAppLinkRequestReceived: starting DocProcess with token");

                CreateAndStartStudentDocProcessManager(lastSegment);
            }
        }

        private void CreateAndStartStudentDocProcessManager(string token)
        {
            // The first callback runs when the process closes, and only on iOS does it put the
            // login page back as root. The second callback builds a new manager with the same
            // token.
            DocProcessManager manager = new DocProcessManager(token, (success) =>
            {
                blnInStudentDocProcess = false;

                Preferences.Clear();

                LoggingService.Log("App.OnAppLinkRequestReceived: DocProcess closed, deleting studentToken");

                if (Device.RuntimePlatform == Device.iOS)
                    Device.BeginInvokeOnMainThread(() => {
                        Application.Current.MainPage = new NavigationPage(new LoginPage());
                    });
            }, () => {
                // Erstelle eine neue Instanz (benötigt für iPad):
                LoggingService.Log("App.OnAppLinkRequestReceived: startNextProcess handler called, restarting StudentDocProcess");

                CreateAndStartStudentDocProcessManager(token);
            });

            // Page changes run on the main thread. Any open modal is popped without animation,
            // Android swaps the root to login, and then StartPage is pushed modally.
            Device.BeginInvokeOnMainThread(async () => {
                if (Application.Current.MainPage.Navigation?.ModalStack?.Count > 0)
                    await Application.Current.MainPage.Navigation.PopModalAsync(false);

                if (Device.RuntimePlatform == Device.Android)
                    Application.Current.MainPage = new NavigationPage(new LoginPage());

                await Application.Current.MainPage.Navigation.PushModalAsync(new NavigationPage(new StartPage(manager)));
            });
        }
    }
}
