// Stand-in for Mono.Android: the Android classes that the Android head calls. Graphics are drawn
// with SkiaSharp; activities are started by the program that plays Android's part (example/).
using System;
using System.IO;
using SkiaSharp;

namespace Android.OS
{
    public class Bundle { }
}

namespace Android.Net
{
    public class Uri
    {
        readonly string uriString;
        Uri(string uriString) { this.uriString = uriString; }
        public static Uri Parse(string uriString) => new Uri(uriString);
        public override string ToString() => uriString;
    }
}

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        /// <summary>
        /// Empty here; in Xamarin.Android it updates the app's resource id values.
        /// </summary>
        public static void UpdateIdValues() { }
    }
}

namespace Android.Content
{
    public class Context { }

    public class Intent
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionView = "android.intent.action.VIEW";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
        public const string CategoryLauncher = "android.intent.category.LAUNCHER";

        public Intent(string action, Android.Net.Uri data = null)
        {
            Action = action;
            Data = data;
        }

        public string Action { get; }
        public Android.Net.Uri Data { get; }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges { Orientation = 0x80, ScreenLayout = 0x100, UiMode = 0x200, ScreenSize = 0x400, SmallestScreenSize = 0x800 }

    public enum LaunchMode { Multiple, SingleTop, SingleTask, SingleInstance }
}

namespace Android.App
{
    using Android.Content;
    using Android.OS;

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.LaunchMode LaunchMode { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataScheme { get; set; }
        public string DataHost { get; set; }
        public string DataPathPrefix { get; set; }
        public bool AutoVerify { get; set; }
    }

    public class Activity : Context
    {
        public Intent Intent { get; set; }

        /// <summary>True once the task went to the background.</summary>
        public bool IsInBackground { get; private set; }

        /// <summary>What Android does when it starts the activity.</summary>
        public void PerformCreate(Bundle savedInstanceState) => OnCreate(savedInstanceState);

        /// <summary>What Android does when an intent reaches the running (single task) activity.</summary>
        public void PerformNewIntent(Intent intent)
        {
            Intent = intent;
            OnNewIntent(intent);
        }

        protected virtual void OnCreate(Bundle savedInstanceState) { }

        protected virtual void OnNewIntent(Intent intent) { }

        /// <summary>
        /// Only records the state, prints a line and returns true; Android moves the task behind
        /// other tasks.
        /// </summary>
        public bool MoveTaskToBack(bool nonRoot)
        {
            IsInBackground = true;
            Console.WriteLine("[Android] App in den Hintergrund verschoben");
            return true;
        }
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        internal SKColor Value;
        public static Color Transparent => new Color { Value = SKColors.Transparent };
    }

    public class Paint { }

    public class Bitmap : IDisposable
    {
        internal readonly SKBitmap Native;

        internal Bitmap(SKBitmap native) { Native = native; }

        public int Width => Native.Width;
        public int Height => Native.Height;

        public sealed class Config
        {
            public static readonly Config Argb8888 = new Config();
        }

        public enum CompressFormat { Png, Jpeg }

        /// <summary>
        /// The config argument is ignored: every bitmap is RGBA 8888, premultiplied.
        /// </summary>
        public static Bitmap CreateBitmap(int width, int height, Config config) =>
            new Bitmap(new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));

        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter) =>
            new Bitmap(src.Native.Resize(new SKImageInfo(dstWidth, dstHeight, SKColorType.Rgba8888, SKAlphaType.Premul), filter ? SKFilterQuality.Medium : SKFilterQuality.None));

        public void EraseColor(Color color) => Native.Erase(color.Value);

        public void Dispose() => Native.Dispose();

        /// <summary>
        /// Always returns true, whereas Android returns false when compression fails.
        /// </summary>
        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            using (var data = Native.Encode(format == CompressFormat.Png ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, quality))
                data.SaveTo(stream);
            return true;
        }
    }

    public static class BitmapFactory
    {
        public class Options : IDisposable
        {
            public bool InJustDecodeBounds { get; set; }
            public int OutWidth { get; set; }
            public int OutHeight { get; set; }
            public void Dispose() { }
        }

        /// <summary>Null when the file is no image, or when only its bounds were asked.</summary>
        public static Bitmap DecodeFile(string pathName, Options options)
        {
            using (var codec = SKCodec.Create(pathName))
            {
                if (codec == null)
                    return null;
                options.OutWidth = codec.Info.Width;
                options.OutHeight = codec.Info.Height;
                return options.InJustDecodeBounds ? null : new Bitmap(SKBitmap.Decode(codec));
            }
        }

        public static Bitmap DecodeStream(Stream stream)
        {
            var bitmap = SKBitmap.Decode(stream);
            return bitmap == null ? null : new Bitmap(bitmap);
        }
    }

    public class Canvas
    {
        readonly SKCanvas canvas;

        public Canvas(Bitmap bitmap) { canvas = new SKCanvas(bitmap.Native); }

        /// <summary>
        /// The paint is ignored, so the bitmap is drawn without its filtering or blending.
        /// </summary>
        public void DrawBitmap(Bitmap bitmap, float left, float top, Paint paint)
        {
            canvas.DrawBitmap(bitmap.Native, left, top);
            canvas.Flush();
        }
    }
}
