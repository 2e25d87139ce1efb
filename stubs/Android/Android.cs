// Stand-in for the Android host (Mono.Android): contexts, intents, services, notifications, wifi lock,
// audio focus and a MediaPlayer that really reads its data source over HTTP. Services are created
// and driven by Context.StartService/StopService as Android would; what the system would show
// (activities, notifications, foreground state, locks) is printed as one line. The device has the
// store app (com.android.vending) installed; the foreground notification and its actions' pending
// intents are kept, so the host can tap an action.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Java.Lang
{
    public class Object { }

    public class Exception : System.Exception
    {
        public Exception(string message) : base(message) { }
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public class GeneratedEnumAttribute : Attribute { }

    public static class ResourceIdManager
    {
        public static void UpdateIdValues() { }
    }
}

namespace Android.OS
{
    public class Bundle { }

    public interface IBinder { }

    public enum StartCommandResult { NotSticky = 2, Sticky = 1 }

    [Flags]
    public enum StartCommandFlags { Redelivery = 1, Retry = 2 }

    public enum BuildVersionCodes { M = 23, O = 26, Tiramisu = 33 }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// Always reports API 33 (Tiramisu) here, unlike Android, where SdkInt is the device's
            /// own API level.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Tiramisu;
        }
    }

    public static class SystemClock
    {
        public static long ElapsedRealtime() => Environment.TickCount64;
    }

    public enum WakeLockFlags { Partial = 1 }

    public class PowerManager : Java.Lang.Object
    {
        /// <summary>
        /// Always false in this stub, while Android answers whether the app is exempt from battery
        /// optimization.
        /// </summary>
        public bool IsIgnoringBatteryOptimizations(string packageName) => false;
    }
}

namespace Android.Net
{
    public class Uri
    {
        readonly string text;
        Uri(string text) { this.text = text; }
        public static Uri Parse(string uriString) => new Uri(uriString);
        public override string ToString() => text;
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionIgnoreBatteryOptimizationSettings = "android.settings.IGNORE_BATTERY_OPTIMIZATION_SETTINGS";
    }
}

namespace Android.Content
{
    using Android.App;

    [Flags]
    public enum ActivityFlags { ResetTaskIfNeeded = 0x200000, NewTask = 0x10000000 }

    public class ActivityNotFoundException : Java.Lang.Exception
    {
        public ActivityNotFoundException(string message) : base(message) { }
    }

    public class ComponentName
    {
        public ComponentName(Context context, string className) { ClassName = className; }
        public string ClassName { get; }
    }

    public class Intent
    {
        readonly Dictionary<string, string> extras = new Dictionary<string, string>();

        public Intent() { }
        public Intent(Context context, Type type) { Component = type; }
        public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }

        public const string ActionView = "android.intent.action.VIEW";
        public string Action { get; set; }
        public Android.Net.Uri Data { get; }
        public Type Component { get; }
        public ActivityFlags Flags { get; private set; }

        public Intent SetAction(string action) { Action = action; return this; }
        public Intent PutExtra(string name, string value) { extras[name] = value; return this; }
        public string GetStringExtra(string name) => extras.TryGetValue(name, out string value) ? value : null;
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }

        public override string ToString() =>
            string.Join(" ", new[] { Action, Data?.ToString(), Component?.Name, Flags == 0 ? null : Flags.ToString() }).Trim();
    }

    public class Context : Java.Lang.Object
    {
        public const string AudioService = "audio";
        public const string WifiService = "wifi";
        public const string NotificationService = "notification";
        public const string PowerService = "power";

        static readonly Dictionary<Type, Service> running = new Dictionary<Type, Service>();
        static int startId;

        public virtual Context ApplicationContext => Application.Context;
        public string PackageName => "com.MibeVo.dallelia";
        public PM.PackageManager PackageManager { get; } = new PM.PackageManager();

        public Java.Lang.Object GetSystemService(string name)
        {
            switch (name)
            {
                case AudioService: return new Android.Media.AudioManager();
                case WifiService: return new Android.Net.Wifi.WifiManager();
                case NotificationService: return new NotificationManager();
                case PowerService: return new Android.OS.PowerManager();
                default: return null;
            }
        }

        /// <summary>
        /// Only prints the intent here; Android launches the matching activity and throws
        /// ActivityNotFoundException when none matches, which never happens in this stub.
        /// </summary>
        public void StartActivity(Intent intent)
        {
            Console.WriteLine("[android] start activity: " + intent);
        }

        // The service is created once, then each start hands it the intent, as Android does.
        public ComponentName StartService(Intent intent)
        {
            // OnCreate and OnStartCommand run synchronously inside this call, with flags 0,
            // whereas Android returns at once and calls them later on the main thread; startId
            // here also counts across all services rather than per service.
            if (!running.TryGetValue(intent.Component, out Service service))
            {
                service = (Service)Activator.CreateInstance(intent.Component);
                running[intent.Component] = service;
                service.OnCreate();
            }
            service.OnStartCommand(intent, 0, ++startId);
            return new ComponentName(this, intent.Component.FullName);
        }

        public bool StopService(Intent intent)
        {
            if (!running.Remove(intent.Component, out Service service))
                return false;
            service.OnDestroy();
            return true;
        }
    }

    public class ContextWrapper : Context { }
}

namespace Android.Content.PM
{
    public enum PackageInfoFlags { Activities = 1 }

    public class PackageInfo { }

    public class PackageManager
    {
        public class NameNotFoundException : Java.Lang.Exception
        {
            public NameNotFoundException(string message) : base(message) { }
        }

        // Only the store app is installed on this device.
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            if (packageName != "com.android.vending")
                throw new NameNotFoundException(packageName);
            return new PackageInfo();
        }
    }
}

namespace Android.App
{
    using Android.Content;
    using Android.OS;

    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public bool MainLauncher { get; set; }
        public string Label { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ServiceAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions { get; }
    }

    public class Application : ContextWrapper
    {
        static readonly Application context = new Application();
        public static Context Context => context;
    }

    public class Activity : ContextWrapper
    {
        protected virtual void OnCreate(Bundle savedInstanceState) { }
    }

    public abstract class Service : ContextWrapper
    {
        public Application Application => (Application)Application.Context;
        public virtual void OnCreate() { }
        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId) => StartCommandResult.NotSticky;
        public abstract IBinder OnBind(Intent intent);
        public virtual void OnDestroy() { Shown = null; }

        // The notification of the service that is in the foreground, while it is shown.
        public static Notification Shown { get; private set; }

        public void StartForeground(int id, Notification notification)
        {
            Shown = notification;
            Console.WriteLine("[android] foreground " + id + ": " + notification);
        }

        public void StopForeground(bool removeNotification)
        {
            if (removeNotification)
                Shown = null;
            Console.WriteLine("[android] foreground stopped");
        }
    }

    [Flags]
    public enum PendingIntentFlags { UpdateCurrent = 0x8000000, CancelCurrent = 0x10000000 }

    public class PendingIntent
    {
        readonly bool service;
        PendingIntent(Intent intent, bool service) { Intent = intent; this.service = service; }
        public Intent Intent { get; }
        /// <summary>
        /// requestCode and flags are ignored here, so unlike Android no existing pending intent is
        /// matched, updated or cancelled, and each call makes a new one.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(intent, false);
        public static PendingIntent GetService(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(intent, true);

        public void Send()
        {
            if (service)
                Application.Context.StartService(Intent);
            else
                Application.Context.StartActivity(Intent);
        }
    }

    public enum NotificationImportance { Default = 3 }

    public class NotificationChannel
    {
        public NotificationChannel(string id, string name, NotificationImportance importance) { Id = id; }
        public string Id { get; }
    }

    public class NotificationManager : Java.Lang.Object
    {
        public void CreateNotificationChannel(NotificationChannel channel)
        {
            Console.WriteLine("[android] notification channel " + channel.Id);
        }
    }

    public class Notification
    {
        readonly string text;
        public Notification(string text, Action[] actions = null) { this.text = text; Actions = actions ?? new Action[0]; }
        public Action[] Actions { get; }
        public override string ToString() => text;

        public class Action
        {
            public Action(string title, PendingIntent actionIntent) { Title = title; ActionIntent = actionIntent; }
            public string Title { get; }
            public PendingIntent ActionIntent { get; }
        }

        public class Builder
        {
            string title, content;
            public Builder(Context context) { }
            public Builder SetContentTitle(string title) { this.title = title; return this; }
            public Builder SetContentText(string text) { content = text; return this; }
            public Builder SetSmallIcon(int icon) => this;
            public Builder SetContentIntent(PendingIntent intent) => this;
            public Builder SetOngoing(bool ongoing) => this;
            /// <summary>
            /// The icon, content intent and ongoing flag are dropped here, so only title and text
            /// reach the notification, unlike Android's builder, which keeps them all.
            /// </summary>
            public Notification Build() => new Notification(title + " - " + content);
        }
    }
}

namespace AndroidX.Core.App
{
    using Android.App;
    using Android.Content;

    public static class NotificationCompat
    {
        public class Builder
        {
            string title, content;
            readonly List<Notification.Action> actions = new List<Notification.Action>();
            public Builder(Context context, string channelId) { }
            public Builder SetOngoing(bool ongoing) => this;
            public Builder SetContentTitle(string title) { this.title = title; return this; }
            public Builder SetContentText(string text) { content = text; return this; }
            public Builder SetSmallIcon(int icon) => this;
            public Builder AddAction(int icon, string title, PendingIntent intent) { actions.Add(new Notification.Action(title, intent)); return this; }
            public Builder SetContentIntent(PendingIntent intent) => this;
            /// <summary>
            /// As with the plain builder, only the title, text and actions survive Build here.
            /// </summary>
            public Notification Build() =>
                new Notification(title + " - " + content + string.Concat(actions.Select(a => " [" + a.Title + "]")), actions.ToArray());
        }
    }
}

namespace Android.Net.Wifi
{
    public enum WifiMode { Full = 1 }

    public class WifiManager : Java.Lang.Object
    {
        public WifiLock CreateWifiLock(WifiMode mode, string tag) => new WifiLock(tag);

        public class WifiLock
        {
            readonly string tag;
            public WifiLock(string tag) { this.tag = tag; }
            public void Acquire() { Console.WriteLine("[android] wifi lock acquired: " + tag); }
            /// <summary>
            /// Never throws here, while Android's reference-counted lock throws when it is released
            /// more times than it was acquired.
            /// </summary>
            public void Release() { Console.WriteLine("[android] wifi lock released: " + tag); }
        }
    }
}
