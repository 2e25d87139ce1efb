/*
 * Boots the app: it records a persistent device id, shows a splash screen, and one second later
 * asks a web service for a station. The request uses either a dedicated station id or the device's
 * location. A station found online is cached as the only row in the local database. An offline or
 * failed lookup falls back to the cached station. The found station picks the main page. Static
 * fields share the dedicated id, splash page and database between the instance and static lookups.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Threading.Tasks;
using RestSharp;
using Newtonsoft.Json;
using System.Collections.Generic;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using System.Linq;
using System.Net;
using Xamarin.Essentials;

namespace DalleLia
{
    public partial class App : Application
    {
        /// <summary>
        /// One-shot startup timer whose callback stops it on its first tick.
        /// </summary>
        private static TimerClass Startuptimer=null;
        public static TimerClass NowPlayingtimer = null;
        static StationDatabase database;
        public string ds = "";
        public static string DedicatedApp ="";
        public static bool IsNetworked = false;
        public static ActivityIndicator activityIndicator = null;
        public static SplashScreen SS = null;
        /// <summary>
        /// An empty DedicatedAppGuid means the station is chosen by location instead of by id.
        /// </summary>
        public App(string DedicatedAppGuid="")
        {
            DedicatedApp = DedicatedAppGuid;
            InitializeComponent();
            AppCenter.Start("android=<android-app-secret>;" +
                  "ios=<ios-app-secret>",
                  typeof(Analytics), typeof(Crashes));
            string UniqueId;
            // The device id is generated once and persisted, then sent as the "user" parameter on
            // every station request.
            UniqueId = Preferences.Get("my_deviceId", string.Empty);
            if (string.IsNullOrWhiteSpace(UniqueId))
            {
                UniqueId = Guid.NewGuid().ToString();
                Preferences.Set("my_deviceId", UniqueId);
            }
            // Kept static so FindClosestStation can show a connection error on the visible splash
            // page.
            SS = new SplashScreen();
            MainPage = new NavigationPage(SS);
            activityIndicator =
          new ActivityIndicator
          {
              IsRunning = true
          };
            // The station lookup is deferred by one second through GetStartUpStation, so the
            // splash page is set as MainPage first.
            Startuptimer = new TimerClass(TimeSpan.FromSeconds(1), GetStartUpStation);
            Startuptimer.Start();
        }
        public static StationDatabase Database
        {
            get
            {
                if (database == null)
                {
                    database = new StationDatabase();
                }
                return database;
            }
        }
        private async void GetStartUpStation()
        {
            // Stopped before the awaited lookup so the search runs as a single startup step.
            Startuptimer.Stop();
            Station foundclosest = await FindClosestStation();
            if (foundclosest != null)
            {
              
                    // Clearing the table keeps exactly one cached station, and resetting id to 0
                    // saves it as a fresh row.
                    await Database.DeleteAllAsync();
                    foundclosest.id = 0;
                    await Database.SaveItemAsync(foundclosest);
                    // Networked stations open the station list, while a single station opens its
                    // own tabbed page.
                    if (foundclosest.isNetworked)
                    {
                        MainPage = new lstStations();
                    }
                    else
                    {
                        MainPage = new MainTabbedPage(foundclosest);
                    }
            }
            else
            {
                // Offline fallback uses the first cached station, and only if it has an access
                // token; otherwise the splash page stays showing the error.
                List<Station> myDS = await Database.GetItemsAsync();
                if (myDS != null && myDS.Count > 0)
                {
                    Station FoundStation = myDS.FirstOrDefault();
                    if (FoundStation != null && !string.IsNullOrEmpty(FoundStation.accessToken))
                    {
                        if (FoundStation.isNetworked)
                        {
                            MainPage = new lstStations();
                        }
                        else
                        {
                            MainPage = new MainTabbedPage(FoundStation);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// isNetworked is derived from whether the networked string is non-empty. The splash image
        /// and text are stored for later launches, and a null result shows an error on the splash
        /// page.
        /// </summary>
        private async Task<Station> FindClosestStation(string at = "")
        {
            if (!string.IsNullOrEmpty(DedicatedApp))
            {
                at = DedicatedApp;
            }
            Station myStation = await GetClosestStation(at);
            if (myStation != null)
            {
                if (!string.IsNullOrEmpty(myStation.networked))
                {
                    myStation.isNetworked = true;
                }
                else
                {
                    myStation.isNetworked = false;
                }
                Preferences.Set("SSImg", myStation.SplashImg);
                Preferences.Set("SSText", myStation.SplashText);
                return myStation;
            }
            else
            {
                await SS.ShowError("Error with Internet, Please check");
                return null;
            }
        }
        /// <summary>
        /// A dedicated id overrides at, and location is only requested when no id is known.
        /// </summary>
        public static async Task<Station> GetClosestStation(string at="")
        {
            if (!string.IsNullOrEmpty(DedicatedApp))
            {
                at = DedicatedApp;
            }
            Location Loc=null;
           
            // Location failures are reported to Crashes and leave Loc null, so the request
            // proceeds without coordinates.
            if(string.IsNullOrEmpty(at))
            {

                //GET LOCATION
                try
                {
                    Loc=await Geolocation.GetLocationAsync(new GeolocationRequest(GeolocationAccuracy.Medium, TimeSpan.FromSeconds(3)));
                }
                catch (FeatureNotSupportedException fnsEx)
                {
                    Crashes.TrackError(fnsEx, new Dictionary<string, string> { { "StationID", DedicatedApp } });
                    // Handle not supported on device exception
                }
                catch (PermissionException pEx)
                {
                    Crashes.TrackError(pEx, new Dictionary<string, string> { { "StationID", DedicatedApp } });
                    // Handle permission exception
                }
                catch (Exception ex)
                {
                    Crashes.TrackError(ex, new Dictionary<string, string> { { "StationID", DedicatedApp } });
                    // Unable to get location
                }
            }
            // Without internet access the method returns null without contacting the service.
            if (Connectivity.NetworkAccess == NetworkAccess.Internet)
            {
                try
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    var client = new RestClient(new Uri("https://stationdirectory.example/api/"));
                    var request = new RestRequest("GetStation.php", Method.Get);
                    request.AddParameter("v", "1.40");
                    // The current time changes on every call, giving each request distinct
                    // parameters.
                    request.AddParameter("refreshtime", DateTime.Now.ToBinary());
                    // An id takes precedence, so coordinates are sent only when there is no id and
                    // a location was obtained.
                    if(string.IsNullOrEmpty(at))
                    {
                        if(Loc!=null)
                        {
                            request.AddParameter("long", Loc.Longitude);
                            request.AddParameter("lat", Loc.Latitude);
                        }
                    }
                    else
                    {
                        request.AddParameter("at", at);
                    }
                    request.AddParameter("user", Preferences.Get("my_deviceId", string.Empty));
                    // The call is synchronous, so this awaited method blocks here until the
                    // service answers.
                    RestResponse response = client.Get(request);
                    if (response.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        // The service returns a list, and the first entry or null is used. A null
                        // body makes FirstOrDefault throw, and the catch below turns that into
                        // null.
                        List<Station> jsonResult = JsonConvert.DeserializeObject<List<Station>>(response.Content);
                        return jsonResult.FirstOrDefault();
                    }
                    else
                    {
                        // Non-OK responses are logged and fall through to the final null return.
                        Analytics.TrackEvent("GetStation.php response.StatusCode NOT OK: "+response.StatusCode.ToString(), new Dictionary<string, string> { { "StationID", DedicatedApp } });
                    }
                }
                catch (Exception ex)
                {

                    Analytics.TrackEvent("CATCH: " + ex.Message);
                    Crashes.TrackError(ex, new Dictionary<string, string> { { "StationID", DedicatedApp } });
                    return null;
                }
            }
            return null;
        }
        /// <summary>
        /// Startup work runs in the constructor, so this override is empty.
        /// </summary>
        protected override void OnStart()
        {
        }

    }
}
