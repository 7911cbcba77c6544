/*
 * Runs a one-time sign-in: the page binds to itself and sends the user name, password and a
 * per-install hardware id to the "auth" endpoint. On success it fetches the branches, lets the
 * user pick a visible one, stores the branch in Preferences, then fetches the pads and opens
 * PadSelectionPage with them. IsBusy drives the command's enabled state and the button colour, but
 * only while the auth request runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Sign.Services;

namespace Sign.Views.Login
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage : ContentPage
    {
        /// <summary>
        /// Backing field for IsBusy; DoLogin reads it directly for its re-entry guard.
        /// </summary>
        bool blnIsBusy;
        string strUser = string.Empty;
        string strPassword = string.Empty;

        public LoginPage()
        {
            // This code is necessary to display the correct back button text
            // on PadSelectionPage and DocSelectionPage, as without it the app icon
            // is shown on the back button.
            InitializeComponent();
            NavigationPage.SetBackButtonTitle(this, "");

            LoginCommand = new Command(
                execute: async () => await DoLogin(),
                canExecute: () => !IsBusy
                );

            // Binding to the page itself lets the XAML bindings resolve against User, Password,
            // IsBusy, LoginButtonColor and LoginCommand here.
            BindingContext = this;
        }

        protected override bool OnBackButtonPressed()
        {
            // Back on the login page sends the app to the background instead of navigating;
            // returning true stops the default handling.
            DependencyService.Get<IMinimizeAppService>().MinimizeApp();
            return true;
        }

        public Command LoginCommand { get; }

        public string User
        {
            get => strUser;
            set
            {
                strUser = value;
                OnPropertyChanged(nameof(User));
            }
        }

        public string Password
        {
            get => strPassword;
            set
            {
                strPassword = value;
                OnPropertyChanged(nameof(Password));
            }
        }

        public bool IsBusy
        {
            get => blnIsBusy;
            private set
            {
                blnIsBusy = value;
                OnPropertyChanged(nameof(IsBusy));
                OnPropertyChanged(nameof(LoginButtonColor));
                // Re-queries canExecute so a bound button disables while busy and enables again
                // afterwards.
                LoginCommand.ChangeCanExecute();
            }
        }

        public Color LoginButtonColor =>
            IsBusy ? Color.FromHex("#cccccc") : Color.FromHex("#99cc00");

        public string DisplayMessage =>
            "Diese App dient dem elektronischen Unterschreiben Ihrer Fahrschuldokumente aus " +
            "dem Fahrschulmanager. Dazu ist eine einmalige Anmeldung nötig.";

        async Task DoLogin()
        {
            // Stops a second run from starting, for example after a quick double tap, before the
            // command's enabled state has been re-queried.
            if (blnIsBusy)
                return;

            IsBusy = true;

            // The id is generated on the first login and then reused, so every later request from
            // this install sends the same value.
            string strHardwareId = Preferences.Get("hardwareId", "");
            if (strHardwareId.Length == 0)
            {
                strHardwareId = Guid.NewGuid().ToString();
                Preferences.Set("hardwareId", strHardwareId);
            }

            string strUser = this.strUser;
            // A leading "@" turns on the stored staging preference and is removed before sending;
            // "@anna" is sent as "anna". Nothing on this page turns the preference off again.
            if (strUser != null && strUser.StartsWith("@"))
            {
                Preferences.Set("useStagingService", true);
                strUser = strUser.Substring(1);
            }

            var request = new Models.FSMOnline.AuthRequest
            {
                UserName = strUser ?? "",
                Password = strPassword ?? "",
                HardwareId = strHardwareId
            };

            var objAuthResult = await FSMOnline.Request<Models.FSMOnline.AuthResponse>(
                FSMOnline.Methods.POST, "auth", request);
            // A null result means the login succeeded; any other value is the text shown in the
            // failure alert.
            string loginErrorMessage = FSMOnline.processAuthResponse(strUser ?? "", objAuthResult);

            // Busy is cleared before the branch steps, so the command is enabled again while the
            // branch list loads and the action sheet is open.
            IsBusy = false;

            if (loginErrorMessage != null)
            { // Anmeldung fehlgeschlagen
                Device.BeginInvokeOnMainThread(() =>
                {
                    Application.Current.MainPage.DisplayAlert(
                        "Anmeldung fehlgeschlagen", loginErrorMessage, "OK");
                });
                return;
            }

            var arrBranches = await FSMOnline.Request<Models.FSMOnline.Branch[]>(
                FSMOnline.Methods.GET, "filialen");

            var showBranches = new List<Models.FSMOnline.Branch>();
            foreach (var objBranch in arrBranches)
            {
                if (!objBranch.Hide)
                    showBranches.Add(objBranch);
            }

            // The labels keep the order of showBranches, so an index into this array also indexes
            // the matching branch.
            string[] strBranches = showBranches.Select(x => x.ToString()).ToArray();

            if (strBranches.Length == 0)
            { // Keine Filiale angelegt
                Device.BeginInvokeOnMainThread(() =>
                {
                    Application.Current.MainPage.DisplayAlert("Keine Filiale vorhanden",
                        "Für die Nutzung der App muss mind. eine Filiale angelegt sein.",
                        "OK");
                });
                return;
            }

            string strButton = await Application.Current.MainPage.DisplayActionSheet(
                    "Filiale wählen", "Abbrechen", null, strBranches);

            // Cancelling gives a result not in the labels, IndexOf returns -1 and nothing is
            // stored. Picking the third label gives 2, which selects showBranches[2]. If two
            // labels are the same, the first one wins.
            int intBtn = Array.IndexOf(strBranches, strButton);
            if (intBtn < 0)
                return;

            var branch = showBranches[intBtn];
            Preferences.Set("branchId", branch.Id);
            Preferences.Set("branchShortcode", branch.Code);
            Preferences.Set("branchName", branch.Name);

            var pads = await FSMOnline.Request<List<Models.FSMOnline.Pad>>(
                FSMOnline.Methods.GET, "unterschriften/pad");

            // The push runs on the main thread because navigation changes the UI.
            Device.BeginInvokeOnMainThread(() =>
            {
                Navigation.PushAsync(new PadSelectionPage(pads));
            });
        }
    }
}
