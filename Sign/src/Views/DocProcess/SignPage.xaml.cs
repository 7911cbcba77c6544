/*
 * Lets the user draw a signature and keeps Next disabled and the reset control invisible until a
 * stroke exists. It also holds the pad to the aspect ratio of the manager's signature size. On
 * Next, the drawn PNG is centred to that size by the image service and stored on the manager, then
 * the page pushes either the privacy consent signing page or the confirmation page.
 */
using Sign.Services;
using SignaturePad.Forms;
using System;
using System.IO;
using Xamarin.Forms;

namespace Sign.Views.DocProcess
{
    /// <summary>
    /// Handles signing for <see cref="DocProcessManager"/>.
    /// </summary>
    public partial class SignPage : ContentPage
    {
        private DocProcessManager manager;

        /// <summary>
        /// Creates a new instance of <see cref="SignPage"/>.
        /// </summary>
        /// <param name="manager">The manager of the document process.</param>
        public SignPage(DocProcessManager manager)
        {
            InitializeComponent();

            NavigationPage.SetBackButtonTitle(this, "");
            this.manager = manager;

            Signee.Text = this.manager.GetSignatureCaptionText();
            // Starts in the same grey, disabled state the Cleared handler restores, so no
            // signature can be taken before a stroke.
            btnNext.IsEnabled = false;
            btnNext.BackgroundColor = Color.FromHex("#cccccc");
            ResetButton.Opacity = 0;
        }

        private async void ShowNextStep(object sender, EventArgs e)
        {
            var signature = await spvSignature.GetImageStreamAsync(SignatureImageFormat.Png, true, true);
            // The manager's signature width and height are truncated to whole numbers before
            // centring.
            Stream imageStream = DependencyService.Get<IImageService>().CenterImage(signature, (int)manager.SignatureSize.Width, (int)manager.SignatureSize.Height);

            manager.SetSignature(imageStream);

            // The manager decides whether a second, privacy consent signature is collected before
            // confirmation.
            if (manager.GetShouldShowPrivacyConsentSignatureStep())
            {
                await Navigation.PushAsync(new PrivacyConsentSignPage(manager));
            }
            else
            {
                await Navigation.PushAsync(new ConfirmPage(manager));
            }
        }

        private void Back(object sender, EventArgs e)
        {
            Navigation.PopAsync();
        }

        private void spvSignature_StrokeCompleted(object sender, EventArgs e)
        {
            btnNext.IsEnabled = true;
            btnNext.BackgroundColor = Color.FromHex("#157EFB");
            ResetButton.Opacity = 1;
        }

        private void spvSignature_Cleared(object sender, EventArgs e)
        {
            btnNext.IsEnabled = false;
            btnNext.BackgroundColor = Color.FromHex("#cccccc");
            ResetButton.Opacity = 0;
        }

        private void spvSignature_SizeChanged(object sender, EventArgs e)
        {
            // Example: a 300x100 signature size gives ratio 3, so a pad 360 wide gets height 120.
            var ratio = (manager.SignatureSize.Width / manager.SignatureSize.Height);
            int newHeight = (int)(spvSignature.Width / ratio);
            // Comparing truncated heights stops the resize once the pad already matches, since
            // setting HeightRequest can raise SizeChanged again.
            if (newHeight != (int)spvSignature.Height)
            {
                spvSignature.HeightRequest = newHeight;

                // Clearing drops strokes drawn before the resize, so the user redraws on the
                // resized pad.
                spvSignature.Clear();
            }
        }

        private void Reset_Clicked(object sender, EventArgs e)
        {
            spvSignature.Clear();
        }
    }
}
