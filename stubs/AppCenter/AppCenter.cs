// Stand-in for the App Center SDK (Microsoft.AppCenter, .Analytics, .Crashes), which is not served here.
// It has only the members the app calls, and writes what it is given to standard error instead of
// sending it to the App Center service.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        public static void Start(string appSecret, params Type[] services)
        {
            Log("AppCenter.Start", string.Join(", ", services.Select(s => s.Name)), null);
        }

        internal static void Log(string what, string text, IDictionary<string, string> properties)
        {
            string props = properties == null ? "" : " {" + string.Join(", ", properties.Select(p => p.Key + "=" + p.Value)) + "}";
            Console.Error.WriteLine("[" + what + "] " + text + props);
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public class Analytics
    {
        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            AppCenter.Log("Analytics", name, properties);
        }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public class Crashes
    {
        public static void TrackError(Exception exception, IDictionary<string, string> properties = null)
        {
            AppCenter.Log("Crashes", exception.GetType().Name + ": " + exception.Message, properties);
        }
    }
}
