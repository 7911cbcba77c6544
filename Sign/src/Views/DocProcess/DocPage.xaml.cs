/*
 * Shows the document's PNG scaled to the main page's width with its aspect ratio kept, and either
 * goes on to the signing page with the same manager or goes back. The image's pixel size is read
 * once in the constructor, and the bound size properties scale from it.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Sign.Services;

namespace Sign.Views.DocProcess
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DocPage : ContentPage
    {
        DocProcessManager manager;
        Size ImageSize;

        public DocPage(DocProcessManager manager)
        {
            this.manager = manager;

            // ImageSize is set before the bindings are attached, because ImageWidth and
            // ImageHeight scale from it.
            ImageSize = DependencyService.Get<IImageService>().GetImageSize(manager.GetPngPath());
            BindingContext = this;

            InitializeComponent();
            NavigationPage.SetBackButtonTitle(this, "");
        }

        void ShowNextStep(object sender, EventArgs e)
        {
            Navigation.PushAsync(new SignPage(manager));
        }

        void Back(object sender, EventArgs e)
        {
            Navigation.PopAsync();
        }

        public ImageSource ImageSource
        {
            get { return ImageSource.FromFile(manager.GetPngPath()); }
        }

        /// <summary>
        /// Example: a main page 360 wide and a 1080x1920 image give a ratio of 1/3, so the image
        /// shows at 360x640.
        /// </summary>
        double DisplayRatio { get { return Application.Current.MainPage.Width / ImageSize.Width; } }

        public double ImageWidth
        {
            get { return ImageSize.Width * DisplayRatio; }
        }
        public double ImageHeight
        {
            get { return ImageSize.Height * DisplayRatio; }
        }
    }
}
