/*
 * Android's launching activity: it starts Xamarin.Essentials and Xamarin.Forms with this activity
 * and its saved state, then loads the shared App. It also accepts https links whose path starts
 * with /sign/ on the declared host.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace Sign.Droid
{
    /// <summary>
    /// SingleTask keeps a single instance of the activity. The listed configuration changes are
    /// handled by the running activity instead of recreating it.
    /// </summary>
    [Activity(Label = "Sign", Icon = "@drawable/settingsappicon", Theme = "@style/MainTheme", MainLauncher = true, LaunchMode = LaunchMode.SingleTask, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize)]
    [IntentFilter(new[] { Intent.ActionView }, Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable }, DataScheme = "https", DataHost = "app.signpad.example", DataPathPrefix = "/sign/", AutoVerify = true)]
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Both init calls must run before LoadApplication, because constructing App already
            // uses Forms.
            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            global::Xamarin.Forms.Forms.Init(this, savedInstanceState);
            LoadApplication(new App());
        }
    }
}
