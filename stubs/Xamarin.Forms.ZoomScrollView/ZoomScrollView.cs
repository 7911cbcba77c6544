// Stand-in for Xamarin.Forms.ZoomScrollView: a ScrollView with the zoom properties the XAML sets.
namespace Xamarin.Forms.ZoomScrollView
{
    public class ZoomScrollView : ScrollView
    {
        public double MinimumZoomScale { get; set; }

        public double MaximumZoomScale { get; set; }
    }
}
