// Stand-in for Xamarin.Essentials' platform part (the served package only throws on this
// platform): the members the app calls, backed by files under the folder SIGN_DATA_DIR names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Xamarin.Essentials
{
    public static class FileSystem
    {
        static string DataDirectory
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("SIGN_DATA_DIR");
                return string.IsNullOrEmpty(dir) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sign") : dir;
            }
        }

        static string Folder(string name) => Directory.CreateDirectory(Path.Combine(DataDirectory, name)).FullName;

        public static string AppDataDirectory => Folder("files");

        public static string CacheDirectory => Folder("cache");
    }

    /// <summary>Key-value store persisted as JSON in the app data folder.</summary>
    public static class Preferences
    {
        static readonly object fileLock = new object();

        static string FilePath => Path.Combine(FileSystem.AppDataDirectory, "preferences.json");

        /// <summary>
        /// Values live in one JSON file reread on every call, unlike Xamarin.Essentials, which on
        /// Android keeps them in shared preferences.
        /// </summary>
        static Dictionary<string, object> Load() => File.Exists(FilePath)
            ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(FilePath)) : new Dictionary<string, object>();

        static void Change(Action<Dictionary<string, object>> change)
        {
            lock (fileLock)
            {
                var values = Load();
                change(values);
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(values));
            }
        }

        static T Get<T>(string key, T defaultValue)
        {
            lock (fileLock)
            {
                return Load().TryGetValue(key, out var value) && value != null ? (T)Convert.ChangeType(value, typeof(T)) : defaultValue;
            }
        }

        public static string Get(string key, string defaultValue) => Get<string>(key, defaultValue);
        public static int Get(string key, int defaultValue) => Get<int>(key, defaultValue);
        public static bool Get(string key, bool defaultValue) => Get<bool>(key, defaultValue);
        public static void Set(string key, string value) => Change(v => v[key] = value);
        public static void Set(string key, int value) => Change(v => v[key] = value);
        public static void Set(string key, bool value) => Change(v => v[key] = value);
        public static bool ContainsKey(string key) { lock (fileLock) return Load().ContainsKey(key); }
        public static void Remove(string key) => Change(v => v.Remove(key));
        public static void Clear() => Change(v => v.Clear());
    }

    public enum NetworkAccess { Unknown, None, Local, ConstrainedInternet, Internet }

    public class ConnectivityChangedEventArgs : EventArgs
    {
        public NetworkAccess NetworkAccess { get; set; }
    }

    /// <summary>The device stays online, so the network never changes.</summary>
    public static class Connectivity
    {
        /// <summary>
        /// Always Internet here, unlike the library, which reports the current network state.
        /// </summary>
        public static NetworkAccess NetworkAccess => NetworkAccess.Internet;

        /// <summary>
        /// Nothing in this stub raises this event, unlike the library, which raises it when access
        /// changes.
        /// </summary>
        public static event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;
    }

    public readonly struct DevicePlatform : IEquatable<DevicePlatform>
    {
        readonly string name;
        DevicePlatform(string name) { this.name = name; }
        public static DevicePlatform Android { get; } = new DevicePlatform("Android");
        public bool Equals(DevicePlatform other) => name == other.name;
        public override bool Equals(object obj) => obj is DevicePlatform other && Equals(other);
        public override int GetHashCode() => name?.GetHashCode() ?? 0;
        public override string ToString() => name;
        public static bool operator ==(DevicePlatform left, DevicePlatform right) => left.Equals(right);
        public static bool operator !=(DevicePlatform left, DevicePlatform right) => !left.Equals(right);
    }

    public static class DeviceInfo
    {
        /// <summary>
        /// Fixed to Android 10.0, unlike the library, which reports the running device.
        /// </summary>
        public static DevicePlatform Platform => DevicePlatform.Android;
        public static Version Version { get; } = new Version(10, 0);
    }

    public static class AppInfo
    {
        /// <summary>
        /// Read from this assembly's version, unlike the library, which reports the installed app
        /// package's version.
        /// </summary>
        public static string VersionString => typeof(AppInfo).Assembly.GetName().Version.ToString(3);
    }

    public class ShareFile
    {
        public ShareFile(string fullPath) { FullPath = fullPath; }
        public string FullPath { get; }
    }

    public class ShareFileRequest
    {
        public string Title { get; set; }
        public ShareFile File { get; set; }
    }

    /// <summary>Prints what the device would hand to another app; as on the device, a file that
    /// isn't there can't be handed on.</summary>
    public static class Share
    {
        /// <summary>
        /// Only checks and prints the file path, where the library opens the system share dialog.
        /// </summary>
        public static Task RequestAsync(ShareFileRequest request)
        {
            if (!File.Exists(request.File?.FullPath))
                throw new FileNotFoundException("Datei nicht gefunden", request.File?.FullPath);
            Console.WriteLine("[Teilen] " + request.Title + ": " + request.File?.FullPath);
            return Task.CompletedTask;
        }
    }

    /// <summary>Prints the address the device would open in its browser.</summary>
    public static class Browser
    {
        /// <summary>
        /// Only prints, where the library opens the browser.
        /// </summary>
        public static Task OpenAsync(string uri)
        {
            Console.WriteLine("[Browser] " + uri);
            return Task.CompletedTask;
        }
    }
}
