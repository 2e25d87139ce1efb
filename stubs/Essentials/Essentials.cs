// Device stand-in for Xamarin.Essentials: its served package throws "not implemented in reference
// assembly" off a device. Only the members the app calls are here. Settings (environment variables):
//   DALLELIA_LOCATION  "latitude,longitude" that Geolocation reports; unset: no location
//   DALLELIA_OFFLINE   "1": Connectivity reports no network access
// Preferences last between starts in dallelia-preferences.json under the local application data
// folder ($XDG_DATA_HOME, else ~/.local/share). What would be opened or shared is printed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    /// <summary>
    /// Preferences keeps every value as a string in one JSON file, reading and rewriting the whole
    /// file under a lock on each call. The other members print what they are given or return fixed
    /// values.
    /// </summary>
    public static class Preferences
    {
        static readonly object sync = new object();

        static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "dallelia-preferences.json");

        static Dictionary<string, string> Load()
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath))
                : new Dictionary<string, string>();
        }

        public static string Get(string key, string defaultValue)
        {
            lock (sync)
                return Load().TryGetValue(key, out string value) ? value : defaultValue;
        }

        public static int Get(string key, int defaultValue)
        {
            return int.Parse(Get(key, defaultValue.ToString(CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture);
        }

        public static void Set(string key, string value)
        {
            lock (sync)
            {
                Dictionary<string, string> values = Load();
                values[key] = value;
                File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
            }
        }

        public static void Set(string key, int value)
        {
            Set(key, value.ToString(CultureInfo.InvariantCulture));
        }
    }

    public enum NetworkAccess { Unknown, None, Local, ConstrainedInternet, Internet }

    public static class Connectivity
    {
        public static NetworkAccess NetworkAccess =>
            Environment.GetEnvironmentVariable("DALLELIA_OFFLINE") == "1" ? NetworkAccess.None : NetworkAccess.Internet;
    }

    public enum GeolocationAccuracy { Default, Lowest, Low, Medium, High, Best }

    public class GeolocationRequest
    {
        public GeolocationRequest(GeolocationAccuracy accuracy, TimeSpan timeout)
        {
            DesiredAccuracy = accuracy;
            Timeout = timeout;
        }

        public GeolocationAccuracy DesiredAccuracy { get; }
        public TimeSpan Timeout { get; }
    }

    public class Location
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public class FeatureNotSupportedException : NotSupportedException
    {
        public FeatureNotSupportedException(string message) : base(message) { }
    }

    public class PermissionException : UnauthorizedAccessException
    {
        public PermissionException(string message) : base(message) { }
    }

    public static class Geolocation
    {
        /// <summary>
        /// The request's accuracy and timeout are ignored, and the same setting-based location as
        /// GetLastKnownLocationAsync is returned.
        /// </summary>
        public static Task<Location> GetLocationAsync(GeolocationRequest request) => GetLastKnownLocationAsync();

        public static Task<Location> GetLastKnownLocationAsync()
        {
            string setting = Environment.GetEnvironmentVariable("DALLELIA_LOCATION");
            if (string.IsNullOrWhiteSpace(setting))
                return Task.FromResult<Location>(null);
            string[] parts = setting.Split(',');
            return Task.FromResult(new Location
            {
                Latitude = double.Parse(parts[0], CultureInfo.InvariantCulture),
                Longitude = double.Parse(parts[1], CultureInfo.InvariantCulture)
            });
        }
    }

    public readonly struct DeviceIdiom
    {
        readonly string name;
        public DeviceIdiom(string name) { this.name = name; }
        public override string ToString() => name;
    }

    public readonly struct DevicePlatform
    {
        readonly string name;
        public DevicePlatform(string name) { this.name = name; }
        public override string ToString() => name;
    }

    public static class DeviceInfo
    {
        public static string Name => Environment.MachineName;
        /// <summary>
        /// Manufacturer, model, idiom and platform are fixed strings here rather than read from the
        /// device.
        /// </summary>
        public static string Manufacturer => "Stand-in";
        public static string Model => "Host";
        public static DeviceIdiom Idiom => new DeviceIdiom("Phone");
        public static string VersionString => Environment.OSVersion.VersionString;
        public static DevicePlatform Platform => new DevicePlatform("Android");
    }

    public static class DeviceDisplay
    {
        static bool keepScreenOn;

        public static bool KeepScreenOn
        {
            get => keepScreenOn;
            set { keepScreenOn = value; Console.WriteLine("[device] keep screen on: " + value); }
        }
    }

    public static class Launcher
    {
        /// <summary>
        /// This prints the URI and always reports true, whereas the library returns false when
        /// nothing can open the URI.
        /// </summary>
        public static Task<bool> TryOpenAsync(Uri uri)
        {
            Console.WriteLine("[launcher] open " + uri);
            return Task.FromResult(true);
        }
    }

    public static class Browser
    {
        public static Task OpenAsync(Uri uri)
        {
            Console.WriteLine("[browser] open " + uri);
            return Task.CompletedTask;
        }
    }

    public class ShareTextRequest
    {
        public string Uri { get; set; }
        public string Title { get; set; }
        public string Text { get; set; }
    }

    public static class Share
    {
        public static Task RequestAsync(ShareTextRequest request)
        {
            // Only the title and URI are printed, and the request's Text is not used.
            Console.WriteLine("[share] " + request.Title + ": " + request.Uri);
            return Task.CompletedTask;
        }
    }
}
