/*
 * Keeps a signing pad subscribed to a Service Bus topic and turns each incoming signing job into a
 * modal document process. ContentPage_Appearing needs network access and a valid token first; it
 * then fetches a connection string, offers to resume a stored job, and subscribes with
 * MessageHandler and ExceptionHandler. MessageHandler filters by pad id and duplicates, checks the
 * job at the API, stores it in the queue file and hands it to processMessage. processMessage
 * refuses to start while one process runs or for a job already completed, and its callback decides
 * between clearing the queue and showing the restore button. ExceptionHandler clears blnConnected
 * and reconnects through ContentPage_Appearing, so the flags and both queue files are shared by
 * all these paths.
 */
using System;
using System.ComponentModel;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Diagnostics;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

using Azure.Messaging;
using Azure.Messaging.ServiceBus;
using Newtonsoft.Json;

using Microsoft.AppCenter.Crashes;
using Microsoft.AppCenter;

using Sign.Services;
using Sign.Views.DocProcess;
using Sign.Models;
using Sign.Models.FSMOnline;
using System.Collections.Generic;
using System.IO;
using Sign.Services.FileDownload;
using Sign.Views.Login;

namespace Sign.Views
{
    [DesignTimeVisible(false)]
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Replaced by a new provider on each successful connect in ContentPage_Appearing.
        /// </summary>
        BusProvider busProvider;
        /// <summary>
        /// Cached connection string, reused while lastConnectionStringObtained is under 30 minutes
        /// old.
        /// </summary>
        string strLastConnectionString = "";
        /// <summary>
        /// Gates ContentPage_Appearing: once true, later calls do nothing until ExceptionHandler
        /// resets it.
        /// </summary>
        private bool blnConnected = false;
        /// <summary>
        /// Set by processMessage before token refresh and cleared in the DocProcessManager
        /// callback, so only one document process runs at a time.
        /// </summary>
        private bool inDocProcess = false;

        MessageQueueManager queueManager;
        MessageQueueManager completedTasksManager;
        /// <summary>
        /// Mirrors btnRestore.IsVisible so background handlers can read it without touching the UI.
        /// </summary>
        bool restoreButtonVisible = false;

        /// <summary>
        /// Starts at DateTime.MinValue, so the first connect always fetches a connection string.
        /// </summary>
        DateTime lastConnectionStringObtained;
        /// <summary>
        /// Keeps the Android 4 certificate prompt to one showing per page instance.
        /// </summary>
        private bool blnAndroid4CertificateWarningShown = false;

        public MainPage()
        {
            InitializeComponent();

            // Both files live in app data, so a pending or completed job outlives an app restart.
            var queueFilePath = System.IO.Path.Combine(FileSystem.AppDataDirectory, "queue.json");
            var completedTasksFilePath = System.IO.Path.Combine(FileSystem.AppDataDirectory, "completedTasks.json");

            queueManager = new MessageQueueManager(queueFilePath);
            completedTasksManager = new MessageQueueManager(completedTasksFilePath);

            // Reconnect attempts come only from regaining internet access; ContentPage_Appearing
            // ignores the event while already connected.
            Connectivity.ConnectivityChanged += (sender, e) =>
            {
                if (e.NetworkAccess == NetworkAccess.Internet)
                {
                    this.ContentPage_Appearing(null, null);
                }
            };
        }
        /// <summary>
        /// Returns true so the back press is consumed and the app is minimized rather than leaving
        /// this root page.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            DependencyService.Get<IMinimizeAppService>().MinimizeApp();
            return true;
        }
        void UpdatePadName()
        {
            // Title and instructions use the stored pad name; an empty name yields an empty title.
            string strPadName = Preferences.Get("padName", "");
            Device.BeginInvokeOnMainThread(() => {
                Title = strPadName;
                lblInstructions.Text = "Das Unterschriften-Pad wartet auf ein Dokument aus dem Fahrschulmanager.\n" +
                    "Bitte erstellen Sie im Fahrschulmanger ein Dokument und wählen Sie zur Unterschrift " + strPadName + " aus.";
            });
            int customerId = Preferences.Get("customerId", 0);
            // The demo button is shown only for this one customer id.
            btnSample.IsVisible = (customerId == 99999994);

            string padId = Preferences.Get("padId", "");
            // Tags crash reports with "customerId|padId", for example customer 42 and pad "abc"
            // give "42|abc".
            AppCenter.SetUserId(customerId + "|" + padId);
        }
        async void StartSample(object sender, EventArgs e)
        {
            // Builds a demo message locally; it skips the Service Bus and the queue file, and
            // DoesJobExistAtAPI is never asked about it.
            var signServiceBusMessage = new SignServiceBusMessage()
            {
                JobId = DocProcessManager.DemoContractJobId,
                FormId = "c0bb10bc-ea61-48db-aab2-429c4d9d6bb5",
                PadId = Preferences.Get("padId", ""),
                SignatureId = "",
                Consents = false,
                Signee = "Fahrschüler",
                FileUrl = "https://cdn.signpad.example/sign/demo-contract.pdf",
                PrivacySignatureId = null
            };
            await processMessage(signServiceBusMessage);
        }
        void ShowSettings(object sender, EventArgs e)
        {
            Navigation.PushModalAsync(new NavigationPage(new SettingsPage()));
        }
        
        /// <summary>
        /// Refreshes the auth token when it is within two hours of expiry. On success it shows the
        /// connected status and returns true; after failed retries it clears all preferences, sends
        /// the user to login and returns false.
        /// </summary>
        async Task<bool> ensureValidToken()
        {

            var expiresAt = Preferences.Get("tokenExpiresAt", 0);
            // Worked example: tokenExpiresAt 1,000,000 becomes 992,800; at 993,000 seconds since
            // epoch the token counts as expired and is refreshed.
            expiresAt = expiresAt - 7200; // Expire 2hrs before token actually expires
            var secondsSinceEpoch = (int)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;

            string user = Preferences.Get("username", "");

            if (expiresAt < secondsSinceEpoch) { // Expired
                var request = new AuthRefreshRequest()
                {
                    HardwareId = Preferences.Get("hardwareId", ""),
                    CustomerId = Preferences.Get("customerId", 0),
                    ClientId = Preferences.Get("clientId", 0),
                    UserName = user
                };

                // Up to five attempts, five seconds apart; the loop ends as soon as
                // processAuthResponse returns no error message.
                int tryCount = 0;
                string loginErrorMessage = null;
                do
                {

                    tryCount++;
                    updateStatusLabel("Anmeldeinformationen aktualisieren...");
                    AuthResponse response = null;
                    try
                    {
                        response = await FSMOnline.Request<AuthResponse>(FSMOnline.Methods.POST, "auth/refresh", request);
                        loginErrorMessage = FSMOnline.processAuthResponse(user, response);
                        
                        // A null response means no connection: the try count resets so offline
                        // waits do not use up the five attempts, and the loop condition still
                        // decides whether to retry.
                        if (response == null)
                        {
                            updateStatusLabel("Keine Internetverbindung");
                            await Task.Delay(5000);
                            tryCount = 0;
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        LoggingService.Log("ensureValidToken: Exception: " + ex);
                        Crashes.TrackError(ex, new Dictionary<string, string> { { "type", "MainPage.ensureValidToken.Exception" }, { "user", Preferences.Get("customerId", 0) + "|" + Preferences.Get("padId", "") } });
                        updateStatusLabel("Aktualisierung erneut versuchen...");
                        // A thrown request keeps a non-null error message, so the loop tries again
                        // until tryCount reaches 5.
                        loginErrorMessage = "Anmeldeinformationen aktualisieren...";

                        await Task.Delay(5000);
                    }
                } while (loginErrorMessage != null && tryCount < 5);
            
                if (loginErrorMessage != null)
                {
                    Crashes.TrackError(new Exception("MainPage.ensureValidToken.Exception"), new Dictionary<string, string> { { "type", "MainPage.ensureValidToken.Exception" }, { "user", Preferences.Get("customerId", 0) + "|" + Preferences.Get("padId", "") }, { "loginErrorMessage", loginErrorMessage } });
                    // Clears every stored preference, including padId and the token, so the login
                    // page starts from an empty state.
                    Preferences.Clear();
                    Device.BeginInvokeOnMainThread(async () => {
                        await DisplayAlert("Anmeldung abgelaufen", "Bitte Fahrschul-Zugangsdaten erneut eingeben.", "OK");
                        Application.Current.MainPage = new NavigationPage(new LoginPage());
                    });


                    return false;
                }
            }
            updateStatusLabel("Pad verbunden");
            return true;
        }
        void updateStatusLabel(string text)
        {
            Device.BeginInvokeOnMainThread(() => {
                lblConnectionStatus.Text = text;
            });
        }
        /// <summary>
        /// Connect sequence, run on appearing, on regained internet access and after bus errors.
        /// Each failing step waits and calls this method again instead of awaiting a loop, and
        /// nothing happens while connected or when no padId is stored.
        /// </summary>
        async void ContentPage_Appearing(object sender, EventArgs e)
        {
            UpdatePadName();

            Console.WriteLine("ContentPage_Appearing");
            if (blnConnected == false)
            {
                string strSubscription = Preferences.Get("padId", "");
                if (strSubscription.Length > 0)
                {
                    // Polls every two seconds until the device reports internet access.
                    if (Connectivity.NetworkAccess != NetworkAccess.Internet)
                    {
                        updateStatusLabel("Keine Internetverbindung");
                        await Task.Delay(2000);
                        ContentPage_Appearing(sender, e);
                        return;
                    }

                    // before doing anything else, ensure we have a valid token
                    if (await ensureValidToken() == false)
                    {
                        return;
                    }


                    updateStatusLabel("Pad verbinden...");
                    string strConnectionString = strLastConnectionString;

                    // obtain servicebus connection string from api, cache for 30 minutes
                    if (lastConnectionStringObtained.AddMinutes(30) < DateTime.Now)
                    {
                        strConnectionString = await FSMOnline.Request<string>(FSMOnline.Methods.GET, "unterschriften/connectionstring/" + strSubscription);
                        strLastConnectionString = strConnectionString;
                        // Only a string that arrived counts as obtained, so a failed request is made again on the retry.
                        if (!string.IsNullOrEmpty(strConnectionString))
                            lastConnectionStringObtained = DateTime.Now;
                    }

                    // An empty or missing string leads to a retry after four seconds instead of a
                    // bus connection.
                    if (strConnectionString == null || strConnectionString.Length == 0)
                    {
                        // Four-second retry; with the cache time left unset, the next call
                        // requests the string again.
                        await Task.Delay(4000);
                        ContentPage_Appearing(sender, e);
                        return;
                    }

                    // Offers to resume an unfinished job before subscribing, so a stored job is
                    // handled before new messages arrive.
                    await CheckForQueuedMessages(true);
                    // The WebSockets transport is appended after caching, so the cached string
                    // stays without it and the suffix is not added twice.
                    strConnectionString = strConnectionString + ";TransportType=AmqpWebSockets";
                    int customerId = Preferences.Get("customerId", 0);
                    try
                    {
                        busProvider = new BusProvider(BusType.Sign, customerId, strConnectionString);
                        // Messages for this pad's subscription go to MessageHandler and errors to
                        // ExceptionHandler; a constructor or subscribe failure triggers another
                        // attempt after four seconds.
                        busProvider.Submit(strSubscription, MessageHandler, ExceptionHandler);
                    }
                    catch (Exception ex)
                    {
                        LoggingService.Log("Main.ConnectServiceBus.Exception: " + ex);
                        await Task.Delay(4000);
                        ContentPage_Appearing(sender, e);
                        return;
                    }

                    updateStatusLabel("Pad verbunden");
                    blnConnected = true;
                }
            }
        }

        /// <summary>
        /// Resumes the job saved in the queue file, if any. A job the API no longer knows is
        /// discarded; with askUser the user may decline, which also discards it.
        /// </summary>
        async Task CheckForQueuedMessages(bool askUser = false)
        {
            LoggingService.Log("Main.CheckForQueuedMessages: askUser=" + askUser);
            // The null-conditional guards against a missing manager; a null result means no stored
            // job.
            var message = queueManager?.RestoreMessage();

            if (message == null)
            {
                return;
            }

            // This also refreshes the token through DoesJobExistAtAPI, and a failed refresh clears
            // the queue too.
            if (await DoesJobExistAtAPI(message.JobId) == false)
            {
                queueManager.Clear();
                return;
            }

            if (askUser)
            {
                // The dialog runs on the UI thread without being awaited, so this method returns
                // before the user answers.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    var dialogResult = await DisplayAlert("Vorgang fortsetzen", "Der letzte Vorgang wurde nicht beendet. Vorgang jetzt fortsetzen?", "Ja", "Nein");

                    if (dialogResult == false)
                    {
                        queueManager.Clear();
                        return;
                    }

                    LoggingService.Log("Main.CheckForQueuedMessages: starting process with queued message");
                    await processMessage(message);
                });
            } else
            {
                LoggingService.Log("Main.CheckForQueuedMessages: starting process with queued message");
                await processMessage(message);
            }
        }
        /// <summary>
        /// Only the first error after a connected state logs, updates the label and schedules a
        /// reconnect. Errors arriving while already disconnected fall through without action, which
        /// avoids stacked reconnect loops.
        /// </summary>
        async Task ExceptionHandler(ProcessErrorEventArgs arg)
        {
            bool wasConnected = false;
            if (blnConnected == true)
            {
                wasConnected = true;
            }
            blnConnected = false;
            if(wasConnected == true)
            {
                LoggingService.Log("ServiceBus.ExceptionHandler: " + arg?.ToString());
                LoggingService.Log("ServiceBus.ExceptionHandler.Message: " + arg.Exception?.Message);
                Device.BeginInvokeOnMainThread(async () =>
                {
                    lblConnectionStatus.Text = "Pad verbinden...";
                    // If we're running Android 4, this exception might've occured due to un-installed
                    // DigiCert intermediate certificate. Show the user a loader for a DigiCert certificate!
                    if(DeviceInfo.Platform == DevicePlatform.Android && DeviceInfo.Version.Major == 4 && blnAndroid4CertificateWarningShown == false)
                    {
                        blnAndroid4CertificateWarningShown = true;
                        if(await DisplayAlert("Zertifikat laden", "Zum Herstellen der Verbindung unter Android 4 ist die Installation des DigiCert Zertifikats notwendig.\n\nWählen Sie das Zertifikat nach dem Herunterladen unter \"Downloads\" aus, um es zu installieren.", "Laden", "Abbrechen"))
                        {
                            await Browser.OpenAsync("http://cacerts.digicert.com/DigiCertGlobalRootG2.crt");
                        }
                    }
                });

                // Reconnects two seconds later on the UI thread; ContentPage_Appearing then
                // repeats the full connect sequence.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(2000);
                    Device.BeginInvokeOnMainThread(() => ContentPage_Appearing(null, null));
                });
            }
        }

        /// <summary>
        /// Opens the document process for one job. The callback passed to DocProcessManager clears
        /// inDocProcess; on success it moves the job from the queue file to the completed file and
        /// looks for another stored job without asking, and on failure it shows the restore button.
        /// </summary>
        async Task processMessage(SignServiceBusMessage message)
        {
            if (inDocProcess)
            {
                LoggingService.Log("processMessage: docProcess is already active, ignoring");
                return;
            }


            // Jobs listed in the completed file are never processed twice, even when the bus
            // redelivers them.
            if (completedTasksManager.CheckIfMessageAlreadyInQueue(message))
            {
                LoggingService.Log("processMessage: aborting, duplicate message already exists in completedTasks");
                return;
            }


            inDocProcess = true;
            LoggingService.Log("processMessage: Ensuring valid token");
            if (await ensureValidToken() == false)
            {
                LoggingService.Log("processMessage: ensureValidToken failed");
                return;
            }

            LoggingService.Log("processMessage: creating DocProcessManager, starting DocProcess");
            await Task.Delay(500); // Races between app is brought to front + navigating too quickly on android.

            Device.BeginInvokeOnMainThread(async () =>
            {
                var docProcessManager = new DocProcessManager(message, async (success) => {
                    inDocProcess = false;
                    if (success)
                    {
                        // Order matters: removing the job from the queue before
                        // CheckForQueuedMessages keeps the finished job from being offered again.
                        queueManager.DeleteMessage();
                        completedTasksManager.AddToQueue(message);
                        await this.CheckForQueuedMessages();
                    } else
                    {
                        // The job stays in the queue file, so btnRestore can start it again
                        // through CheckForQueuedMessages.
                        restoreButtonVisible = true;

                        Device.BeginInvokeOnMainThread(() =>
                        {
                            btnRestore.IsVisible = true;
                        });
                    }
                });

                // Pushed on the application's root navigation, so it works whichever page is
                // currently on top.
                await Application.Current.MainPage.Navigation.PushModalAsync(new NavigationPage(new StartPage(docProcessManager)));
            });
        }

        /// <summary>
        /// Handles one bus message. The message is completed on the bus before it is parsed, so
        /// malformed or foreign messages are dropped rather than redelivered.
        /// </summary>
        private async Task MessageHandler(ProcessMessageEventArgs args)
        {
            string strMessage = args.Message.Body.ToString();
            LoggingService.Log("ServiceBus.MessageHandler: new message received: " + strMessage);

            await args.CompleteMessageAsync(args.Message);

            SignServiceBusMessage messageObject;
            try
            {
                messageObject = JsonConvert.DeserializeObject<SignServiceBusMessage>(strMessage);
            }
            catch (Exception ex)
            {
                LoggingService.Log("ServiceBus.MessageHandler: json parsing exception: " + ex);
                return;
            }
            string padId = Preferences.Get("padId", "");
            // Messages addressed to another pad are ignored, since the subscription may carry
            // other pads' jobs.
            if (padId.Equals(messageObject.PadId) == false)
            {
                LoggingService.Log("ServiceBus.MessageHandler: padId mismatch (" + padId + " vs " + messageObject.PadId + "), ignoring message");
                return;
            }
            else
            {
                LoggingService.Log("ServiceBus.MessageHandler: message for this pad received");
            }

            // A duplicate of the job already in the queue file is ignored, which stops redelivery
            // from starting it twice.
            if (queueManager.CheckIfMessageAlreadyInQueue(messageObject))
            {
                LoggingService.Log("ServiceBus.MessageHandler: aborting, message already received");
                return;
            }

            // A new job replaces an unfinished one: the stored job is cleared and the restore
            // option hidden.
            if (restoreButtonVisible)
            {
                LoggingService.Log("ServiceBus.MessageHandler: Received new message while restore button is visible, hiding restore button and clearing queue");
                queueManager.Clear();
                restoreButtonVisible = false;
                Device.BeginInvokeOnMainThread(() =>
                {
                    btnRestore.IsVisible = false;
                });
            }
            

            // Jobs unknown to the API, or any job when the token refresh fails, are dropped before
            // being stored.
            if (await DoesJobExistAtAPI(messageObject.JobId) == false)
            {
                return; // Cancel job
            }
            // Stored before processing so an interrupted process can be resumed from the queue
            // file.
            queueManager.AddToQueue(messageObject);

            LoggingService.Log("ServiceBus.MessageHandler: sending message to processMessage");

            await processMessage(messageObject);

        }

        /// <summary>
        /// Restarts the stored job without asking, since the user chose it by tapping.
        /// </summary>
        private async void btnRestore_Clicked(object sender, EventArgs e)
        {
            LoggingService.Log("Main.RestoreButtonClicked");
            restoreButtonVisible = false;
            btnRestore.IsVisible = false;

            await CheckForQueuedMessages(false);
        }

        /// <summary>
        /// Returns false when the token refresh fails or the API returns no entries for the id,
        /// true for the demo job id or any non-empty response.
        /// </summary>
        private async Task<bool> DoesJobExistAtAPI(string id)
        {
            LoggingService.Log("ServiceBus.MessageHandler: Ensuring valid token");
            if (await ensureValidToken() == false)
            {
                LoggingService.Log("ServiceBus.MessageHandler: ensureValidToken failed");
                return false;
            }

            //It is a demo contract message, so do not look for this message in the api
            if (DocProcessManager.DemoContractJobId == id) {
                return true;
            }

            //Check if this job exists in the api, cancel job if not
            LoggingService.Log("check if service bus job exists at api");
            // Treats a null or empty list from the API as meaning the job no longer exists.
            var response = await FSMOnline.Request<IList<GetSignatureResponseItem>>(FSMOnline.Methods.GET, "unterschriften/" + id);

            if (response == null || response.Count == 0)
            {
                LoggingService.Log("invalid response, cancelling job (job does not exist at api)");
                return false;
            }
            LoggingService.Log("valid response, job still exists. will continue.");
            return true;
        }

    }
}
