// Stand-in for Xamarin.Forms.Platform.Android and Xamarin.Essentials' Android start: Forms.Init gives
// Xamarin.Forms its platform services (RuntimePlatform "Android", timers and BeginInvokeOnMainThread
// on one UI loop, system resources), and FormsAppCompatActivity.LoadApplication makes the app current
// and starts it. No native views are made: the host program reads the Forms pages themselves.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    /// <summary>The one UI thread: runs posted work, in order, with itself as synchronization context.</summary>
    public class UiLoop : SynchronizationContext
    {
        readonly BlockingCollection<(SendOrPostCallback, object)> queue = new BlockingCollection<(SendOrPostCallback, object)>();
        readonly Thread thread;

        public UiLoop()
        {
            thread = new Thread(Run) { IsBackground = true, Name = "UI" };
            thread.Start();
        }

        public static UiLoop Main { get; } = new UiLoop();

        public bool IsCurrent => Thread.CurrentThread == thread;

        public override void Post(SendOrPostCallback callback, object state) => queue.Add((callback, state));

        public override void Send(SendOrPostCallback callback, object state)
        {
            if (IsCurrent)
                callback(state);
            else
                Invoke(() => callback(state)).GetAwaiter().GetResult();
        }

        /// <summary>Runs the action on the UI thread and completes when it has run.</summary>
        public Task Invoke(Action action)
        {
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(_ =>
            {
                try { action(); done.SetResult(true); }
                catch (Exception ex) { done.SetException(ex); }
            }, null);
            return done.Task;
        }

        void Run()
        {
            SetSynchronizationContext(this);
            foreach (var (callback, state) in queue.GetConsumingEnumerable())
            {
                try { callback(state); }
                catch (Exception ex) { Console.Error.WriteLine("[ui] unhandled: " + ex); }
            }
        }
    }

    public class FormsAppCompatActivity : Activity
    {
        protected void LoadApplication(Xamarin.Forms.Application application)
        {
            Xamarin.Forms.Application.SetCurrentApplication(application);
            application.SendStart();
        }
    }

    class PlatformServices : IPlatformServices
    {
        static readonly HttpClient http = new HttpClient();

        public bool IsInvokeRequired => !UiLoop.Main.IsCurrent;
        /// <summary>
        /// Always Light here, while Android reports the system's current theme.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;
        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => UiLoop.Main.Post(_ => action(), null);
        public Ticker CreateTicker() => new LoopTicker();
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
        public string GetHash(string input) => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(input)));
        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input)));
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size == NamedSize.Small ? 12 : size == NamedSize.Large ? 20 : 14;
        /// <summary>
        /// Every name gives Color.Default in this stub, while Android maps its known platform color
        /// names to colors.
        /// </summary>
        public Color GetNamedColor(string name) => Color.Default;
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => http.GetStreamAsync(uri, cancellationToken);
        public IIsolatedStorageFile GetUserStoreForApplication() => new CacheFolder();
        public void OpenUriAction(Uri uri) => Console.WriteLine("[android] open " + uri);
        public void QuitApplication() => Console.WriteLine("[android] quit");
        /// <summary>
        /// A fixed 100 by 40 for every view and constraint here, while Android measures the native
        /// view.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 40));

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => BeginInvokeOnMainThread(() =>
            {
                if (!callback())
                    timer.Dispose();
                else
                    timer.Change(interval, Timeout.InfiniteTimeSpan);
            }), null, interval, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>Animation frames, about sixty a second, on the UI loop.</summary>
    class LoopTicker : Ticker
    {
        Timer timer;
        protected override void EnableTimer() => timer = new Timer(_ => Device.BeginInvokeOnMainThread(() => SendSignals()), null, 0, 16);
        protected override void DisableTimer() => timer?.Dispose();
    }

    /// <summary>The image cache's store: a folder under the local application data.</summary>
    class CacheFolder : IIsolatedStorageFile
    {
        static string Full(string path) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "dallelia-cache", path);
        public Task CreateDirectoryAsync(string path) => Task.FromResult(Directory.CreateDirectory(Full(path)));
        public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));
        public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));
        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult<DateTimeOffset>(File.GetLastWriteTimeUtc(Full(path)));
        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => Task.FromResult<Stream>(File.Open(Full(path), mode, access));
        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) => Task.FromResult<Stream>(File.Open(Full(path), mode, access, share));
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
        public static global::Android.Content.Context Context { get; private set; }

        public static void Init(global::Android.Content.Context activity, Bundle bundle)
        {
            Context = activity;
            Device.PlatformServices = new PlatformServices();
            // Always phone here, while Android picks phone or tablet from the device's screen.
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, SystemResources>();
        }
    }
}

namespace Xamarin.Essentials
{
    public static class Platform
    {
        /// <summary>
        /// Does nothing here; the real call records the current activity, which several Essentials
        /// APIs need.
        /// </summary>
        public static void Init(Activity activity, Bundle bundle) { }
    }
}
