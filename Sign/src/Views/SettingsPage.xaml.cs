/*
 * Settings screen for the app. The constructor builds a version label from the app version, the
 * stored customer number and the staging flag. It also reveals the log buttons when the showLog or
 * staging preference is set, or when a particular customer number is stored. Handlers close the
 * page, share or delete log.txt in the cache directory, or, after confirmation, reset the device.
 * A reset clears all preferences, deletes the log and queue.json, and replaces the main page with
 * the login page.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Sign.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage
    {
        /// <summary>
        /// Counts icon taps for this page instance only, starting at zero each time the page is
        /// created; the showLog preference is what persists.
        /// </summary>
        int clickCount;
        public SettingsPage()
        {
            InitializeComponent();
            string version = "Version " + AppInfo.VersionString;
            // Shows 0 when no customer id is stored.
            version = version + "\nKundennummer: " + Preferences.Get("customerId", 0);
            var stagingPref = Preferences.Get("useStagingService", false);
            if(stagingPref)
            {
                version = version + "\nTestumgebung aktiviert";
            }
            lblVersion.Text = version;

            // log buttons for testing customerId 99999912
            stagingPref = Preferences.Get("useStagingService", false);
            var showLog = Preferences.Get("showLog", false);
            if (showLog || stagingPref || Preferences.Get("customerId", 0) == 99999912)
                ShowLogButtons();
        }

        async void DoLogout(object sender, EventArgs e)
        {
            if(await DisplayAlert("Pad zurücksetzen", "Das Pad wird abgemeldet. Zur erneuten Nutzung ist die Eingabe der Fahrschul-Zugangsdaten erforderlich.", "Zurücksetzen", "Abbrechen"))
            {
                // Clearing every key also removes showLog and useStagingService, so a new
                // SettingsPage hides the log buttons again.
                Preferences.Clear();
                deleteLogFile(true);
                Device.BeginInvokeOnMainThread(async() =>
                {
                    // The modal settings page is popped first, then the new NavigationPage
                    // discards the old navigation stack.
                    await Navigation.PopModalAsync();
                    Application.Current.MainPage = new NavigationPage(new Login.LoginPage());
                });
            
            }

        }
        void ClosePage(object sender, EventArgs e)
        {
            // Not awaited, so the handler returns before the pop animation finishes.
            Navigation.PopModalAsync();
        }
        /// <summary>
        /// A log file that does not exist, e.g. right after a reset, cannot be shared.
        /// </summary>
        async void ShowLogfile(object sender, EventArgs e)
        {
            string fileName = System.IO.Path.Combine(FileSystem.CacheDirectory, "log.txt");
            if (!System.IO.File.Exists(fileName))
            {
                await DisplayAlert("Protokoll", "Es ist kein Protokoll vorhanden.", "OK");
                return;
            }

            await Share.RequestAsync(new ShareFileRequest
            {
                Title = "Protokoll",
                File = new ShareFile(fileName)
            });

        }

        void deleteLogFile(bool deleteQueue)
        {
            // Any exception during deletion is swallowed, so a reset still continues to the login
            // page.
            try
            {
                string fileName = System.IO.Path.Combine(FileSystem.CacheDirectory, "log.txt");
                if (System.IO.File.Exists(fileName))
                {
                    System.IO.File.Delete(fileName);
                }

                string queueFileName = System.IO.Path.Combine(FileSystem.AppDataDirectory, "queue.json");
                // DoLogout passes true and removes queue.json as well; ClearLogFile passes false.
                if (deleteQueue && System.IO.File.Exists(queueFileName))
                {
                    System.IO.File.Delete(queueFileName);
                }

            }
            catch (Exception)
            {
                // do nothing
            }
        }
        /// <summary>
        /// Deletes only the log; queued unsent jobs stay.
        /// </summary>
        void ClearLogFile(object sender, EventArgs e)
        {
            deleteLogFile(false);
        }

        void ShowLogButtons()
        {
            btnResetLog.IsVisible = true;
            btnShowLog.IsVisible = true;
        }
        void imgIcon_Clicked(object sender, EventArgs e)
        {
            clickCount++;
            // The sixth tap makes clickCount 6, which passes the check; every later tap sets the
            // preference again.
            if(clickCount > 5)
            {
                // show the log buttons
                Preferences.Set("showLog", true);
                ShowLogButtons();
            }
        }
    }
}
