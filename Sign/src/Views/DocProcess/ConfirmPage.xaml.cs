/*
 * Runs the last step of a document-signing flow. Submitting hides the buttons, shows a spinner and
 * asks the DocProcessManager to send the signatures. Demo contracts skip sending and close the
 * modal at once. A failed send restores the buttons and fades in the error text, while success
 * shows a result text, the next signee if there is one, and a close button. That button, and the
 * hardware back button once it shows, close the modal and then report completion to the manager.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;

using Microsoft.AppCenter.Analytics;

using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Sign.Services;

namespace Sign.Views.DocProcess
{
    public partial class ConfirmPage : ContentPage
    {
        /// <summary>
        /// Supplied by the caller; this page only reads process state from it and triggers sending
        /// and completion.
        /// </summary>
        private DocProcessManager manager;

        public ConfirmPage(DocProcessManager manager)
        {
            InitializeComponent();
            NavigationPage.SetBackButtonTitle(this, "");

            this.manager = manager;
        }

        private async void Complete(object sender, EventArgs e)
        {
            loadingIndicator.IsRunning = true;
            loadingIndicatorView.IsVisible = true;
            btnSubmit.IsVisible = false;
            btnCancel.IsVisible = false;
            // Hiding the back button keeps the user from leaving mid-send; only the failure branch
            // restores it.
            NavigationPage.SetHasBackButton(this, false);

            // Demo contracts send nothing and record no analytics event.
            if (manager.GetIsDemoContract())
            {
                Device.BeginInvokeOnMainThread(() => {
                    manager.DocProcessCompleted();
                    Navigation.PopModalAsync();
                });
                return;
            }

            try
            {
                await manager.SendSignaturesAsync();
            }
            catch (Exception ex)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    loadingIndicator.IsRunning = false;
                    loadingIndicatorView.IsVisible = false;
                    btnSubmit.IsVisible = true;
                    btnCancel.IsVisible = true;
                    NavigationPage.SetHasBackButton(this, true);
                    lblError.Text = "Auftrag konnte nicht verarbeitet werden (" + ex.Message + ")";
                    // Opacity is set to 0 before showing the label so FadeTo animates from 0 to 1
                    // over 400 ms.
                    lblError.Opacity = 0;
                    lblError.IsVisible = true;
                    lblError.FadeTo(1, 400);
                });
                return;
            }

            Device.BeginInvokeOnMainThread(() =>
            {
                lblTitle.Text = "Dokument erstellt";
                if (manager.GetIsStudentProcess())
                {
                    lblPrompt.Text = "Dein Dokument wurde erfolgreich unterschrieben und wird dir in Kürze in deiner Fahren Lernen App angezeigt.";
                }
                else
                {
                    lblPrompt.Text = "Das unterschriebene Dokument wurde erfolgreich erstellt.";
                }

                // A null result means no further signature is needed, so the next-signee label
                // stays hidden.
                string nextSignee = manager.GetNextSignee();
                if (nextSignee != null)
                {
                    lblPrompt.Text += "\n\nDie nächste Unterschrift wird benötigt von:";
                    lblNextSignee.Text = nextSignee;
                    lblNextSignee.IsVisible = true;
                }

                lblTitle.TextColor = Color.FromHex("#009900");
                loadingIndicator.IsRunning = false;
                loadingIndicatorView.IsVisible = false;
                btnSubmit.IsVisible = false;
                btnCancel.IsVisible = false;
                btnSuccessClose.IsVisible = true;
            });

            // Reached only after a successful send; the UI update above is queued, so this may run
            // before it.
            Analytics.TrackEvent("ConfirmPage.Complete");
        }

        private void Back(object sender, EventArgs e)
        {
            this.Navigation.PopAsync();
        }

        /// <summary>
        /// Returning true consumes the press. After success, back acts like the close button;
        /// otherwise default back handling applies.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (btnSuccessClose.IsVisible)
            {
                // Null arguments are fine because the handler never reads them.
                btnSuccessClose_Clicked(null, null);
                return true;
            }
            return false;
        }

        [SuppressMessage("CodeQuality", "IDE0051:Remove unused private members", Justification = "Bound to UI button")]
        private void btnSuccessClose_Clicked(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                // Completion is reported only after the modal has closed, unlike the demo path,
                // which reports first and does not await the close.
                await Navigation.PopModalAsync();
                manager.DocProcessCompleted();
            });
        }

        /// <summary>
        /// Never reset, so from the fifth tap on every tap opens the share sheet again.
        /// </summary>
        int errorClickCount = 0;
        private async void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            errorClickCount++;
            if (errorClickCount > 4)
            {
                string fileName = Path.Combine(FileSystem.CacheDirectory, "log.txt");
                await Share.RequestAsync(new ShareFileRequest()
                {
                    Title = "Protokoll",
                    File = new ShareFile(fileName)
                });
            }
        }
    }
}
