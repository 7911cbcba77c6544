/*
 * Loads a job when the page is built, then lets the user continue or cancel. Load starts from the
 * constructor without being awaited. On success it shows the signee caption and the start button;
 * on any exception it logs it and shows its message; in both cases it hides the spinner. Start
 * pushes the consent page when the job has consents, else the document page. Cancel closes the
 * modal and reports failure to the manager.
 */
using System;
using Sign.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Sign.Views.DocProcess
{
    /// <summary>
    /// First page of the document process: loads the job, then names who signs.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StartPage : ContentPage
    {
        DocProcessManager manager;

        public StartPage(DocProcessManager manager)
        {
            InitializeComponent();
            NavigationPage.SetBackButtonTitle(this, "");
            this.manager = manager;
            Load();
        }

        async void Load()
        {
            try
            {
                await manager.LoadAsync();
                lblStatus.Text = "Das Dokument ist bereit.";
                lblSignee.Text = manager.GetSignatureCaptionText();
                lblSignee.IsVisible = true;
                // The start button appears only after a successful load, so Start never runs
                // before LoadAsync filled the consents.
                btnStart.IsVisible = true;
            }
            catch (Exception ex)
            {
                LoggingService.Log("StartPage.Load: Exception: " + ex);
                lblStatus.Text = "Das Dokument konnte nicht geladen werden.";
                lblError.Text = ex.Message;
                lblError.IsVisible = true;
            }
            loadingIndicator.IsRunning = false;
            loadingIndicator.IsVisible = false;
        }

        void Start(object sender, EventArgs e)
        {
            if (manager.GetConsents().Count > 0)
                Navigation.PushAsync(new ConsentPage(manager));
            else
                Navigation.PushAsync(new DocPage(manager));
        }

        async void Cancel(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
            manager.DocProcessCompleted(false);
        }
    }
}
