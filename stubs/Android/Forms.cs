// Stand-in for Xamarin.Forms' Android platform (Forms.Init, FormsAppCompatActivity) and for
// Xamarin.Essentials' Android part: Forms runs headless on one main-loop thread, and the device's
// screen is the text screen (Screen.cs).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    /// <summary>The UI thread: runs posted work one item at a time until Quit.</summary>
    public class MainLoop : SynchronizationContext
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

        public MainLoop() { Current = this; }

        public static new MainLoop Current { get; private set; }

        public Thread Thread { get; private set; }

        public override void Post(SendOrPostCallback d, object state)
        {
            if (!queue.IsAddingCompleted)
                queue.Add(() => d(state));
        }

        public void Post(Action action) => Post(_ => action(), null);

        /// <summary>Runs the function on the loop and waits for its result.</summary>
        public T Invoke<T>(Func<T> function)
        {
            if (Thread.CurrentThread == Thread)
                return function();
            var result = new TaskCompletionSource<T>();
            Post(() =>
            {
                try { result.SetResult(function()); }
                catch (Exception ex) { result.SetException(ex); }
            });
            return result.Task.GetAwaiter().GetResult();
        }

        public void Run()
        {
            Thread = Thread.CurrentThread;
            SetSynchronizationContext(this);
            foreach (var action in queue.GetConsumingEnumerable())
            {
                try { action(); }
                catch (Exception ex) { Console.WriteLine("[Fehler] " + ex); }
                Screen.Current?.Refresh();
            }
        }

        public void Quit() => queue.CompleteAdding();
    }

    public class FormsAppCompatActivity : Activity
    {
        protected void LoadApplication(Application application)
        {
            Screen.Current = new Screen(application);
            // Sends start as soon as the application loads, where Forms sends it from the
            // activity's OnStart.
            application.SendStart();
            CheckForAppLink(Intent);
        }

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
            CheckForAppLink(intent);
        }

        static void CheckForAppLink(Intent intent)
        {
            if (intent?.Action == Intent.ActionView && intent.Data != null)
                Application.Current.SendOnAppLinkRequestReceived(new Uri(intent.Data.ToString()));
        }
    }

    class PlatformServices : IPlatformServices
    {
        public bool IsInvokeRequired => Thread.CurrentThread != MainLoop.Current.Thread;
        /// <summary>
        /// Always light, unlike Forms, which follows the device's theme setting.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;
        public string RuntimePlatform => Device.Android;
        public void BeginInvokeOnMainThread(Action action) => MainLoop.Current.Post(action);
        public Ticker CreateTicker() => new LoopTicker();
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
        public string GetHash(string input) => GetMD5Hash(input);
        public string GetMD5Hash(string input) =>
            string.Concat(MD5.HashData(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
        /// <summary>
        /// Every named size is 14 here, whatever the element or size asked for.
        /// </summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => 14;
        public Color GetNamedColor(string name) => Color.Default;
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => new HttpClient().GetStreamAsync(uri);
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
        /// <summary>
        /// Only prints the address; Forms on Android opens it in an external app.
        /// </summary>
        public void OpenUriAction(Uri uri) => Console.WriteLine("[Browser] " + uri);
        public void QuitApplication() => MainLoop.Current.Quit();
        /// <summary>
        /// Every native view measures 200 wide, or less when narrower space is offered, and 40
        /// high, instead of its real content size.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) =>
            new SizeRequest(new Size(double.IsInfinity(widthConstraint) ? 200 : Math.Min(200, widthConstraint), 40));

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => MainLoop.Current.Post(() =>
            {
                if (!callback())
                    timer.Dispose();
            }), null, interval, interval);
        }
    }

    class LoopTicker : Ticker
    {
        Timer timer;
        protected override void EnableTimer() => timer = new Timer(_ => MainLoop.Current.Post(() => SendSignals(-1)), null, 16, 16);
        protected override void DisableTimer() => timer?.Dispose();
    }

    class ScreenInfo : DeviceInfo
    {
        public override Size PixelScreenSize => Screen.Size;
        public override Size ScaledScreenSize => Screen.Size;
        public override double ScalingFactor => 1;
    }

    class SystemResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }
}

namespace Xamarin.Forms
{
    using Xamarin.Forms.Platform.Android;

    public static class Forms
    {
        public static void Init(Context activity, Bundle bundle)
        {
            // DependencyService scans the loaded assemblies once: the app's must be among them.
            foreach (var name in activity.GetType().Assembly.GetReferencedAssemblies())
                Assembly.Load(name);
            Device.PlatformServices = new PlatformServices();
            Device.Info = new ScreenInfo();
            DependencyService.Register<ISystemResourcesProvider, SystemResources>();
        }
    }
}

namespace Xamarin.Essentials
{
    public static class Platform
    {
        public static Activity CurrentActivity { get; private set; }

        /// <summary>
        /// Only stores the activity, whereas Essentials also hooks into the activity lifecycle.
        /// </summary>
        public static void Init(Activity activity, Bundle bundle) => CurrentActivity = activity;
    }
}
