/*
 * Lets the user draw a privacy consent signature and passes it to the shared manager. Next stays
 * disabled and the reset button hidden until a stroke is drawn. On Next, the drawing is exported
 * as PNG and centred by the platform image service at the manager's signature size. It is then
 * stored on the manager and the confirmation page is pushed.
 */
using System;
using Sign.Services;
using SignaturePad.Forms;
using Xamarin.Forms;
using Device = Xamarin.Forms.Device;

namespace Sign.Views.DocProcess
{
    public partial class PrivacyConsentSignPage : ContentPage
    {
        DocProcessManager manager;

        public PrivacyConsentSignPage(DocProcessManager manager)
        {
            this.InitializeComponent();
            NavigationPage.SetBackButtonTitle(this, "");
            this.manager = manager;
            Signee.Text = this.manager.GetSignatureCaptionText();
            // Starting disabled keeps an empty pad from being submitted; the stroke and clear
            // handlers below toggle this state.
            btnNext.IsEnabled = false;
            btnNext.BackgroundColor = Color.FromHex("#cccccc");
            ResetButton.Opacity = 0;
        }

        private async void ShowNextStep(object sender, EventArgs e)
        {
            var stream = await spvSignature.GetImageStreamAsync(SignatureImageFormat.Png);
            var service = DependencyService.Get<IImageService>();
            // The captured image is centred to the signature size, the same size the XAML requests
            // for the pad.
            var finalStream = service.CenterImage(stream, (int)manager.SignatureSize.Width, (int)manager.SignatureSize.Height);
            manager.SetPrivacyConsentSignature(finalStream);
            await Navigation.PushAsync(new ConfirmPage(manager));
        }

        private void Back(object sender, EventArgs e)
        {
            Navigation.PopAsync();
        }

#region signing_pad_events
        void spvSignature_StrokeCompleted(System.Object sender, System.EventArgs e)
        {
            btnNext.IsEnabled = true;
            btnNext.BackgroundColor = Color.FromHex("#157EFB");
            ResetButton.Opacity = 1;
        }

        void spvSignature_Cleared(System.Object sender, System.EventArgs e)
        {
            btnNext.IsEnabled = false;
            btnNext.BackgroundColor = Color.FromHex("#cccccc");
            ResetButton.Opacity = 0;
        }
        #endregion

        private void spvSignature_SizeChanged(object sender, EventArgs e)
        {
            // Keeps the pad's aspect ratio equal to the signature size, e.g. 600x200 gives ratio
            // 3, so a 360-wide pad gets height 120.
            var ratio = manager.SignatureSize.Width / manager.SignatureSize.Height;
            var newHeight = (int)(spvSignature.Width / ratio);
            // Heights are compared as ints, so sub-pixel differences do not trigger a resize and
            // clear.
            if (newHeight != (int)spvSignature.Height)
            {
                spvSignature.HeightRequest = newHeight;
                spvSignature.Clear();
            }
        }

        private void Reset_Clicked(object sender, EventArgs e)
        {
            spvSignature.Clear();
        }
    }
}
