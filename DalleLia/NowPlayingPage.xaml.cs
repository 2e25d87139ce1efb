/*
 * Shows one radio station's logo, colours and background, plays its stream through a
 * StreamingViewModel, and refreshes the now-playing and show details on a timer held in
 * App.NowPlayingtimer. LoadScreen uses the station it is given, or else looks up the closest one
 * with App.GetClosestStation. It then applies the station's visual settings, fetches now-playing
 * info once and starts the timer. GetPlayingNowInfo picks its data source by the station's
 * StreamType: a stats XML document, an XSPF playlist, an embedded web player, or a web API queried
 * with the station's access token. The network work runs off the UI thread, and control changes go
 * back through Device.BeginInvokeOnMainThread. Most failures are caught and sent to Analytics with
 * the shared ErrorHolding dictionary as event properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;

using Microsoft.AppCenter.Analytics;

using Newtonsoft.Json;

using RestSharp;

using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;

using Application = Xamarin.Forms.Application;

namespace DalleLia
{
    /// <summary>
    /// One location entry of an XSPF track, filled by XmlSerializer; nothing on this page reads it.
    /// </summary>
    [XmlRoot(Namespace = "http://xspf.org/ns/0/")]
    public class location
    {
        [XmlElement]
        public string location_text;
    }

    /// <summary>
    /// One link entry of an XSPF track; rel comes from the element's attribute of that name.
    /// </summary>
    [XmlRoot(Namespace = "http://xspf.org/ns/0/")]
    public class link
    {
        [XmlAttribute]
        public string rel;

        [XmlElement()]
        public string link_text;

    }

    /// <summary>
    /// An XSPF track element. Link and location are mapped without a wrapper element, so repeated
    /// link or location children are collected into arrays. Of the scalar fields, GetPlayingNowInfo
    /// reads only title.
    /// </summary>
    [XmlRoot(Namespace = "http://xspf.org/ns/0/")]
    public class track
    {
        [XmlElement]
        public string title;

        [XmlElement]
        public string creator;

        [XmlElement]
        public string annotation;

        [XmlElement]
        public string album;

        [XmlElement]
        public string info;

        [XmlElement]
        public string duration;

        [XmlElement]
        public string image;

        [XmlElement("link")]
        public link[] link;

        [XmlElement("location")]
        public location[] location;


    }

    /// <summary>
    /// Holds a single track. If the document has no track element, track stays null, and reading
    /// its title in GetPlayingNowInfo throws into that method's outer catch.
    /// </summary>
    [XmlRoot(Namespace = "http://xspf.org/ns/0/")]
    public class trackList
    {

        [XmlElement("track")]
        public track track;

    }

    /// <summary>
    /// Root of the XSPF document deserialized for stream type 2. XmlSerializer rejects a document
    /// whose root element name or namespace does not match this mapping, and that exception is
    /// logged by GetPlayingNowInfo's outer catch.
    /// </summary>
    [XmlRoot(Namespace = "http://xspf.org/ns/0/")]
    public class playlist
    {
        [XmlElement]
        public string date;

        [XmlElement]
        public string title;

        [XmlElement]
        public string creator;

        [XmlElement]
        public string image;

        [XmlElement("trackList")]
        public trackList trackList;

        [XmlAttribute]
        public string version;

        [XmlAttribute]
        public string xmlns;
    }

    [DesignTimeVisible(false)]
    public partial class NowPlayingPage : ContentPage
    {
        /// <summary>
        /// Station currently shown; null until LoadScreen or GetClosestStation sets it. Almost
        /// every handler reads it, and several do not check it for null.
        /// </summary>
        public Station _Station;
        /// <summary>
        /// Image buttons passed in by the caller. LoadScreen matches entries by url against the
        /// control names "BtnPlay" and "BtnStop". The empty default keeps those lookups working
        /// when no list is passed.
        /// </summary>
        List<StationButton> _lstButtons = new List<StationButton>();
        /// <summary>
        /// Null until LoadScreen assigns BindingContext, which is why ChangeStation checks it
        /// before calling Stop.
        /// </summary>
        public StreamingViewModel ViewModel => BindingContext as StreamingViewModel;

        /// <summary>
        /// Properties sent with each Analytics event; starts with the station name. Several catch
        /// blocks replace it with a fresh dictionary so that Add cannot hit a duplicate key, which
        /// also drops the "Name" entry.
        /// </summary>
        Dictionary<string, string> ErrorHolding;

        /// <summary>
        /// The button list is stored only when a station is given; with a null station _lstButtons
        /// stays empty, so the default play and stop images are kept.
        /// </summary>
        public NowPlayingPage(Station currentStation, List<StationButton> lstButtons)
        {
            InitializeComponent();

            ErrorHolding = new Dictionary<string, string>();

            if (currentStation != null)
            {
                if (!String.IsNullOrEmpty(currentStation.Name))
                    ErrorHolding.Add("Name", currentStation.Name);

                if (lstButtons != null)
                    _lstButtons = lstButtons;
            }

            On<iOS>().SetUseSafeArea(true);

            // LoadScreen is async void, so the constructor returns before any station lookup or
            // network call has finished.
            LoadScreen(currentStation);
        }

        /// <summary>
        /// Creates the shared timer only when App.NowPlayingtimer is null. Seconds matters only on
        /// that first call; later calls return the existing timer with its original interval and
        /// callback.
        /// </summary>
        public TimerClass GetTimerClass(int Seconds)
        {
            if (App.NowPlayingtimer == null)
                App.NowPlayingtimer = new TimerClass(TimeSpan.FromSeconds(Seconds), () => FirePLayingInfo());

            return App.NowPlayingtimer;
        }

        /// <summary>
        /// Timer callback; the Task returned by GetPlayingNowInfo is discarded, so ticks do not
        /// wait for one another.
        /// </summary>
        private void FirePLayingInfo()
        {
            GetPlayingNowInfo();
        }

        /// <summary>
        /// Sets up the page for a given station, or for the closest station when currentStation is
        /// null, then starts the refresh timer. It is also called again from the retry tap with the
        /// current _Station.
        /// </summary>
        private async void LoadScreen(Station currentStation)
        {
            if (currentStation == null)
            {
                //get closest station and playing info
                _Station = currentStation;
                await GetClosestStation();
            }
            else
            {
                //check if currentStation is same as _Station
                if (_Station == null || currentStation != _Station)
                {
                    ChangeStation();
                }

                //station
                _Station = currentStation;
            }

            // Two star rows split the remaining height 4:2 after the fixed 85-unit bottom row. For
            // example, 685 units of height give rows of 400, 200 and 85.
            MainGrid.RowDefinitions = new RowDefinitionCollection
            {
                new RowDefinition {Height = new GridLength(4, GridUnitType.Star) },
                new RowDefinition {Height = new GridLength(2, GridUnitType.Star) },
                new RowDefinition {Height = new GridLength(85, GridUnitType.Absolute) }
            };

            // A new view model is created on every load, so a retry replaces the previous binding
            // context.
            BindingContext = new StreamingViewModel();
            // GetTimerClass returns the existing App timer when one exists, so this assignment
            // only matters on first use.
            App.NowPlayingtimer = GetTimerClass(15);

            if (currentStation == null)
            {
                // The timer starts only when a station was found. Otherwise labMessageHandle keeps
                // the error text set by GetClosestStation, and the user can tap to retry.
                if (await GetClosestStation())
                {
                    //get nowplayinginfo
                    GetPlayingNowInfo();

                    //start now playing timer
                    App.NowPlayingtimer.Start();
                }
            }
            else
            {
                _Station = currentStation;

                labMessageHandle.IsVisible = false;

                // Visual settings must be applied after _Station is assigned, because
                // SetStationSettings reads _Station directly.
                SetStationSettings();

                GetPlayingNowInfo();

                //start now playing timer
                App.NowPlayingtimer.Start();
            }

            // init the activity indicator for when/if we're buffering stream
            App.activityIndicator = new ActivityIndicator { IsRunning = false };

            // FirstOrDefault returns null when no button has this url, and the default image from
            // the XAML is then kept.
            var playButton = _lstButtons.Where(x => x.url == "BtnPlay").FirstOrDefault();
            var stopButton = _lstButtons.Where(x => x.url == "BtnStop").FirstOrDefault();

            if(playButton!=null)
            {
                // A malformed buttonurl makes new Uri throw; the empty catch leaves the default
                // image in place.
                try
                {
                    if(!string.IsNullOrEmpty(playButton.buttonurl))
                        BtnPlay.Source = ImageSource.FromUri(new Uri(playButton.buttonurl));
                }
                catch (Exception){ }
            }

            if(stopButton!=null)
            {
                try
                {
                    if(!string.IsNullOrEmpty(stopButton.buttonurl))
                        BtnStop.Source = ImageSource.FromUri(new Uri(stopButton.buttonurl));
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Needs _Station to be set, since its colours are passed to the Info page together with
        /// the button's content and url.
        /// </summary>
        async void OpenButton(StationButton bt)
        {
            await Navigation.PushAsync(new Info(_Station.TextColor, _Station.BackgroundColor, bt.content, bt.url));
        }

        /// <summary>
        /// Applies _Station's layout, logo, colours and background to the page controls.
        /// LogoPosSize is a digit code: character 0 picks the background aspect, 1 the vertical and
        /// 2 the horizontal logo placement, and the last two give the logo width as a percentage of
        /// page width.
        /// </summary>
        void SetStationSettings()
        {
            var converter = new ColorTypeConverter();

            #region Logo Settings

            if (!string.IsNullOrEmpty(_Station.LogoPosSize))
            {
                // A four-character code is left-padded with "0", so "1234" becomes "01234":
                // background AspectFit, vertical Start, horizontal Center, width 34%.
                if (_Station.LogoPosSize.Length == 4)
                {
                    _Station.LogoPosSize = "0" + _Station.LogoPosSize;
                }

                // Example: "12350" gives background AspectFill, vertical Center, horizontal End,
                // and logo width 50% of the page width, for instance 200 when the page is 400
                // wide.
                if (_Station.LogoPosSize.Length == 5)
                {
                    //get size
                    double w = Application.Current.MainPage.Width;
                    string SizeString = _Station.LogoPosSize.Substring(_Station.LogoPosSize.Length - 2);
                    int SizeInt = 100;
                    // TryParse overwrites SizeInt with 0 when the last two characters are not
                    // digits, so the logo width request becomes 0 rather than 100%.
                    Int32.TryParse(SizeString, out SizeInt);
                    // The division runs in double because w is a double, so 375 / 100 * 50 gives
                    // 187.5.
                    double Size = w / 100 * SizeInt;
                    imgStationLogo.WidthRequest = Size;

                    // Only "1" gives AspectFill; any other first character gives AspectFit.
                    if (_Station.LogoPosSize[0].ToString() == "1")
                    {
                        imgBackground.Aspect = Aspect.AspectFill;
                    }
                    else
                    {
                        imgBackground.Aspect = Aspect.AspectFit;
                    }

                    // Digits 1 to 7 map to Start, Center, End, Fill and their AndExpand forms; any
                    // other character falls through to FillAndExpand.
                    switch (_Station.LogoPosSize[1].ToString())
                    {
                        case "1":
                            imgStationLogo.VerticalOptions = LayoutOptions.Start;
                            break;
                        case "2":
                            imgStationLogo.VerticalOptions = LayoutOptions.Center;
                            break;
                        case "3":
                            imgStationLogo.VerticalOptions = LayoutOptions.End;
                            break;
                        case "4":
                            imgStationLogo.VerticalOptions = LayoutOptions.Fill;
                            break;
                        case "5":
                            imgStationLogo.VerticalOptions = LayoutOptions.StartAndExpand;
                            break;
                        case "6":
                            imgStationLogo.VerticalOptions = LayoutOptions.CenterAndExpand;
                            break;
                        case "7":
                            imgStationLogo.VerticalOptions = LayoutOptions.EndAndExpand;
                            break;
                        default:
                            imgStationLogo.VerticalOptions = LayoutOptions.FillAndExpand;
                            break;
                    }

                    // Uses the same digit mapping as the vertical switch, applied here to
                    // horizontal placement.
                    switch (_Station.LogoPosSize[2].ToString())
                    {
                        case "1":
                            imgStationLogo.HorizontalOptions = LayoutOptions.Start;
                            break;
                        case "2":
                            imgStationLogo.HorizontalOptions = LayoutOptions.Center;
                            break;
                        case "3":
                            imgStationLogo.HorizontalOptions = LayoutOptions.End;
                            break;
                        case "4":
                            imgStationLogo.HorizontalOptions = LayoutOptions.Fill;
                            break;
                        case "5":
                            imgStationLogo.HorizontalOptions = LayoutOptions.StartAndExpand;
                            break;
                        case "6":
                            imgStationLogo.HorizontalOptions = LayoutOptions.CenterAndExpand;
                            break;
                        case "7":
                            imgStationLogo.HorizontalOptions = LayoutOptions.EndAndExpand;
                            break;
                        default:
                            imgStationLogo.HorizontalOptions = LayoutOptions.FillAndExpand;
                            break;
                    }
                }
                else
                {
                    // Any non-empty code that is not 4 or 5 characters long falls back to
                    // AspectFit and full fill.
                    imgBackground.Aspect = Aspect.AspectFit;
                    imgStationLogo.VerticalOptions = LayoutOptions.FillAndExpand;
                    imgStationLogo.HorizontalOptions = LayoutOptions.FillAndExpand;
                }

                // Whenever a code is present the logo spans both star rows. GetPlayingNowInfo
                // later reduces this to one row when show information arrives.
                Grid.SetRowSpan(imgStationLogo, 2);
            }
            else
            {
                // With no code the row span is not touched.
                imgStationLogo.VerticalOptions = LayoutOptions.FillAndExpand;
                imgStationLogo.HorizontalOptions = LayoutOptions.FillAndExpand;
            }

            #endregion

            //station logo
            imgStationLogo.IsVisible = false;
            // The logo stays hidden unless the station has a logo URL. A malformed URL throws
            // here, outside any try block in this method.
            if (!String.IsNullOrEmpty(_Station.Logo))
            {
                imgStationLogo.Source = ImageSource.FromUri(new Uri(_Station.Logo));
                imgStationLogo.IsVisible = true;
            }

            //Station Settings
            try
            {
                // ColorTypeConverter accepts forms such as "#FF0000" or named colours like "Red";
                // an unparsable value throws and is logged, and the row keeps its colour.
                if (!String.IsNullOrEmpty(_Station.BackgroundColor))
                {
                    Color _color = (Color)converter.ConvertFromInvariantString(_Station.BackgroundColor);
                    gridNowPLayingRow.BackgroundColor = _color;
                }
            }
            catch (Exception ex)
            {
                ErrorHolding["SetStation Settings Error"] = ex.Message;
                Analytics.TrackEvent("CATCH: BackgroundColor", ErrorHolding);
            }

            // These three settings share one try block, so a bad MainBackgroundColor also skips
            // the background image and the text colour.
            try
            {
                if (!String.IsNullOrEmpty(_Station.MainBackgroundColor))
                {
                    Color _color = (Color)converter.ConvertFromInvariantString(_Station.MainBackgroundColor);
                    BackgroundColor = _color;
                }

                if (!string.IsNullOrEmpty(_Station.MainBackgroundImg))
                {
                    imgBackground.Source = ImageSource.FromUri(new Uri(_Station.MainBackgroundImg));
                    imgBackground.IsVisible = true;
                }
                else if (string.IsNullOrEmpty(_Station.MainBackgroundColor))
                {
                    // The bundled background.png is used only when the station has neither a
                    // background image nor a background colour.
                    imgBackground.IsVisible = true;
                    imgBackground.Source = ImageSource.FromFile("background.png");
                }

                // The text colour applies to both the now-playing and show labels.
                if (!String.IsNullOrEmpty(_Station.MainTextColor))
                {
                    Color _color = (Color)converter.ConvertFromInvariantString(_Station.MainTextColor);
                    labNowPlaying.TextColor = _color;
                    labShow.TextColor = _color;
                }
            }
            catch (Exception ex)
            {
                ErrorHolding["SSS Error"] = ex.Message;
                Analytics.TrackEvent("CATCH: MainBackgroundColor", ErrorHolding);
            }
        }

        /// <summary>
        /// Asks for a rating when the play counter equals 10 plus the stored delay. Play_tapped
        /// increments the counter before calling this method. The first prompt comes on the 10th
        /// play, and "Later" adds 10 to the delay, so the next prompt comes on the 20th.
        /// </summary>
        async void CanRateApp()
        {
            int RateCounterDelay = Preferences.Get("RateCounterDelay", 0); //RateCounterDelay
            int RateCount = Preferences.Get("RateCounter", 0); //RateCounter

            if (RateCount == 10 + RateCounterDelay)
            {
                var answer = await DisplayAlert("Rate SelroFen", "Would you like to rate SelroFen?", "Rate Now", "Later");
                if (answer)
                {
                    // After "Rate Now" the counter moves one past the target, and further plays
                    // only increase it, so the prompt does not appear again unless the stored
                    // preferences change.
                    DependencyService.Get<IAppRating>().RateApp();
                    RateCount = RateCount + 1; //Increase RateCount
                    Preferences.Set("RateCounter", RateCount);
                }
                else
                {
                    RateCounterDelay = RateCounterDelay + 10;
                    Preferences.Set("RateCounterDelay", RateCounterDelay);
                }
            }
        }

        /// <summary>
        /// Fetches the closest station into _Station and applies its settings. Returns false and
        /// shows the retry message when App.GetClosestStation gives null.
        /// </summary>
        async Task<bool> GetClosestStation()
        {
            _Station = await App.GetClosestStation("");

            //Get Closest Stations
            if (_Station != null)
            {
                labMessageHandle.IsVisible = false;

                SetStationSettings();

                // isNetworked is derived from whether the networked string is non-empty.
                if (!String.IsNullOrEmpty(_Station.networked))
                    _Station.isNetworked = true;
                else
                    _Station.isNetworked = false;
                _Station.id = 0;
                await App.Database.SaveItemAsync(_Station);
                return true;
            }
            else
            {
                // labMessageHandle's tap handler calls LoadScreen again, which retries this
                // lookup.
                labMessageHandle.Text = "Error with Internet, Try again";
                labMessageHandle.IsVisible = true;
                return false;
            }
        }

        /// <summary>
        /// Starts playback of _Station's stream, keeps the screen on, and counts the play towards
        /// the rating prompt.
        /// </summary>
        void Play_tapped(object sender, EventArgs e)
        {
            try
            {
                // Failure to keep the screen on is only logged; playback still starts.
                DeviceDisplay.KeepScreenOn = true;
            }
            catch (Exception ex)
            {
                ErrorHolding["Play Error"] = ex.Message;
                Analytics.TrackEvent("Cant Turn Keep Screen On", ErrorHolding);
            }

            // Playback needs a loaded station with a stream URL. Taps before LoadScreen has found
            // a station show an alert instead.
            if (_Station != null && !string.IsNullOrEmpty(_Station.Stream))
            {
                ViewModel.Play(_Station.Stream);
                // The counter is stored before CanRateApp reads it, so the 10th tap itself
                // triggers the prompt.
                Preferences.Set("RateCounter", Preferences.Get("RateCounter", 0) + 1);
                // CanRateApp is async void, so this handler returns without waiting for the
                // dialog.
                CanRateApp();
            }
            else
            {
                DisplayAlert("Try Again", "Not Ready, Try Again", "OK");
            }
        }

        /// <summary>
        /// Stops playback and lets the screen turn off again; a failure to release the screen lock
        /// is only logged.
        /// </summary>
        void Stop_tapped(object sender, EventArgs e)
        {
            ViewModel.Stop();
            try
            {
                DeviceDisplay.KeepScreenOn = false;
            }
            catch (Exception ex)
            {
                ErrorHolding["Stop Error"] = ex.Message;
                Analytics.TrackEvent("Cant Turn Keep Screen Off", ErrorHolding);
            }
        }

        /// <summary>
        /// Opens the Message page for the station only when it has an access token; otherwise only
        /// an Analytics event is sent.
        /// </summary>
        async void Button_Clicked(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(_Station?.accessToken))
            {
                await Navigation.PushAsync(new Message(_Station));
            }
            else
            {
                Analytics.TrackEvent("Cant Open Station - No Access Token", ErrorHolding);
            }
        }

        /// <summary>
        /// Stops the shared refresh timer and any playback before another station is loaded. It
        /// does not restart anything; LoadScreen starts the timer again afterwards.
        /// </summary>
        public async void ChangeStation()
        {
            try
            {
                if (App.NowPlayingtimer != null)
                {
                    App.NowPlayingtimer.Stop();
                }

                if (ViewModel != null)
                {
                    ViewModel.Stop();
                }
            }
            catch (Exception ex)
            {
                // Replaced rather than added to, so a repeated failure cannot throw on a duplicate
                // key inside the catch.
                ErrorHolding = new Dictionary<string, string>();
                ErrorHolding.Add("Chnage Station Error", ex.Message);
                Analytics.TrackEvent("Change Station - CATCH", ErrorHolding);
            }
        }

        /// <summary>
        /// Downloads the whole response body into a byte array with a blocking request. It is only
        /// called from inside Task.Run in GetPlayingNowInfo. The cast gives null for request types
        /// that are not HTTP, and the callback assignment is then skipped.
        /// </summary>
        private static byte[] DownloadStreamServerData(string url)
        {
            var request = WebRequest.Create(url);
            var httpRequest = request as HttpWebRequest;
            if (httpRequest != null)
                httpRequest.ServerCertificateValidationCallback =
                    (object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors) => true;

            using (var response = request.GetResponse())
            using (var body = response.GetResponseStream())
            using (var buffer = new MemoryStream())
            {
                body.CopyTo(buffer);
                return buffer.ToArray();
            }
        }

        public static string ReplaceLastOccurrence(string Source, string Find, string Replace)
        {
            int place = Source.LastIndexOf(Find);
            if (place == -1)
                return Source;
            string result = Source.Remove(place, Find.Length).Insert(place, Replace);
            return result;
        }

        /// <summary>
        /// Gathers now-playing text, artwork, background and show details for _Station, then
        /// updates the controls on the main thread. It always returns true; failures are logged by
        /// the catch blocks instead.
        /// </summary>
        async Task<bool> GetPlayingNowInfo()
        {
                // Task.Run keeps the blocking downloads and the synchronous RestSharp calls off
                // the UI thread.
                return await Task.Run(async () =>
            {
                try
                {
                    PlayingInfo playingInfo = null;
                    // With no StreamType nothing is fetched and the controls are left as they are.
                    if (_Station.StreamType != null)
                    {
                        // Values left empty here make the UI block below hide the matching
                        // controls.
                        string NowPLaying = String.Empty;
                        string NowShow = String.Empty;
                        string NowPLayingImg = String.Empty;
                        string MainBackgroundImg = String.Empty;
                        string NowShowImg = String.Empty;

                        // Without internet access the switch is skipped, but the UI block still
                        // runs with empty values, which hides the now-playing label and image.
                        if (Connectivity.NetworkAccess == NetworkAccess.Internet)
                        {
                            switch (_Station.StreamType.Value)
                            {
                                // Types 0 and 5 fetch nothing, so the UI block hides the
                                // now-playing controls.
                                case 0:
                                case 5: //NOTHING YET 
                                    break;
                                case 1:
                                    //SHOUTCAST v1.0
                                    XmlSerializer serializer = new XmlSerializer(typeof(SHOUTCASTSERVER));

                                    //replace stream with stats
                                    string URL = ReplaceLastOccurrence(_Station.Stream, "stream", "stats");

                                    //Fixes error was made from invalid certificate
                                    string result = Encoding.Default.GetString(DownloadStreamServerData(URL));

                                    // The body is decoded with Encoding.Default and re-encoded as
                                    // UTF-8 for XmlReader. DTD processing is ignored and no
                                    // resolver is set, so external entities are not fetched.
                                    Stream stream = new MemoryStream(Encoding.UTF8.GetBytes(result));
                                    SHOUTCASTSERVER stations = (SHOUTCASTSERVER)serializer.Deserialize(XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }));
                                    // Only SONGTITLE is used; with useSchedule equal to 1, the
                                    // show name and image also come from the web API.
                                    NowPLaying = stations.SONGTITLE;

                                    if (_Station.useSchedule == 1)
                                    {
                                        GetScheduleInfo(ref playingInfo, ref NowShow, ref NowShowImg);
                                    }
                                    break;
                                case 2:
                                    //SHOUTCAST v2.0
                                    serializer = new XmlSerializer(typeof(playlist));

                                    //Fixes error was made from invalid certificate
                                    result = Encoding.Default.GetString(DownloadStreamServerData(_Station.Stream + ".xspf"));

                                    stream = new MemoryStream(Encoding.UTF8.GetBytes(result));
                                    playlist playlist = (playlist)serializer.Deserialize(XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }));

                                    // A playlist without trackList or track throws a
                                    // NullReferenceException here, which the outer catch logs.
                                    NowPLaying = playlist.trackList.track.title;

                                    if (_Station.useSchedule == 1)
                                    {
                                        GetScheduleInfo(ref playingInfo, ref NowShow, ref NowShowImg);
                                    }

                                    break;
                                // No text is fetched for this type: an HTML web view with an
                                // embedded player displays the now-playing information itself, and
                                // the shared timer is stopped so later ticks do not run this
                                // method again.
                                case 3:
                                    //RADIO.CO HIDE JSLABEL AND USE WEBVIEW

                                    HtmlWebViewSource hwvs = new HtmlWebViewSource();
                                    hwvs.Html = "<script src=\"https://code.jquery.com/jquery-1.11.3.min.js\"></script>" +
                                        "<script src=\"https://public.radio.co/playerapi/jquery.radiocoplayer.min.js\"></script>" +
                                        "<div class=\"radioplayer\" data-src=\"" + _Station.Stream + "\" data-autoplay=\"false\" data-playbutton=\"false\" data-volumeslider=\"false\" data-elapsedtime=\"false\" data-nowplaying=\"true\" data-showplayer=\"false\" data-volume=\"1\" data-showartwork=\"false\"></div>" +
                                        "<script>var player = $('.radioplayer').radiocoPlayer();</script>";

                                    // WebView properties must be set on the main thread, because
                                    // this code runs on a thread-pool thread.
                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        RadioCoNowPlaying.Source = hwvs;
                                        RadioCoNowPlaying.IsVisible = true;
                                    });

                                    App.NowPlayingtimer.Stop();

                                    break;
                                // Queries the web API with the station's access token and fills
                                // every display value from the first returned record.
                                case 4:
                                    //Not Streaming Site where just got with Access Token to our Database
                                    try
                                    {
                                        string ApiUrl = "https://selrofen.example/api/GetNowPlaying.php";

                                        // This sets TLS 1.2 for the whole process through
                                        // ServicePointManager, not just for this request.
                                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                                        var _client = new RestClient(new Uri(ApiUrl));
                                        var _request = new RestRequest();
                                        // DateTime.Now.ToBinary gives a different number on each
                                        // call, so each request carries a new refreshtime value.
                                        _request.AddParameter("refreshtime", DateTime.Now.ToBinary());
                                        _request.AddParameter("at", _Station.accessToken);
                                        _request.AddParameter("user", Preferences.Get("my_deviceId", string.Empty));

                                        // Device details are added in their own try, so a failure
                                        // drops only those parameters and the request is still
                                        // sent.
                                        try
                                        {
                                            _request.AddParameter("deviceName", DeviceInfo.Name);
                                            _request.AddParameter("manufacturer", DeviceInfo.Manufacturer);
                                            _request.AddParameter("device", DeviceInfo.Model);
                                            _request.AddParameter("idiom ", DeviceInfo.Idiom);
                                            _request.AddParameter("version", DeviceInfo.VersionString);
                                            _request.AddParameter("platform", DeviceInfo.Platform);
                                        }
                                        catch (Exception ex)
                                        {
                                            ErrorHolding = new Dictionary<string, string>();
                                            ErrorHolding.Add("Error: GetPlayingNowInfo(adding Parameters)", ex.Message);
                                            Analytics.TrackEvent("CATCH: GetPlayingNowInfo(Addding Parameters)", ErrorHolding);
                                        }

                                        var response = _client.Get(_request);

                                        if (response.StatusCode == HttpStatusCode.OK)
                                        {
                                            // pp stays null when deserialization fails, so
                                            // playingInfo becomes null and nothing is changed.
                                            List<PlayingInfo> pp = null;
                                            try
                                            {
                                                pp = JsonConvert.DeserializeObject<List<PlayingInfo>>(response.Content);
                                            }
                                            catch (Exception ex)
                                            {
                                                ErrorHolding = new Dictionary<string, string>();
                                                ErrorHolding.Add("Error: GetPlayingNowInfo", ex.Message);
                                                Analytics.TrackEvent("CATCH: GetPlayingNowInfo(DeserializeObject)", ErrorHolding);
                                            }



                                            playingInfo = pp?.FirstOrDefault();
                                            if (playingInfo != null)
                                            {
                                                // Artist and title are joined by a newline when both
                                                // are present: artist "A" and title "B" give "A\nB";
                                                // either one alone is used as it is.
                                                if (!String.IsNullOrEmpty(playingInfo.onAirNowPlayingArtist))
                                                    NowPLaying = playingInfo.onAirNowPlayingArtist;
                                                if (!String.IsNullOrEmpty(playingInfo.onAirNowPlayingTitle))
                                                {
                                                    if (!String.IsNullOrEmpty(NowPLaying))
                                                        NowPLaying = NowPLaying + Environment.NewLine;
                                                    NowPLaying = NowPLaying + playingInfo.onAirNowPlayingTitle;
                                                }

                                                if (!String.IsNullOrEmpty(playingInfo.onAirNowPlayingImage))
                                                    NowPLayingImg = playingInfo.onAirNowPlayingImage;
                                                if (!String.IsNullOrEmpty(playingInfo.MainBackgroundImg))
                                                    MainBackgroundImg = playingInfo.MainBackgroundImg;

                                                if (!String.IsNullOrEmpty(playingInfo.onAirShow))
                                                    NowShow = playingInfo.onAirShow;

                                                if (!String.IsNullOrEmpty(playingInfo.onAirShowImage))
                                                    NowShowImg = playingInfo.onAirShowImage;
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        ErrorHolding = new Dictionary<string, string>();
                                        ErrorHolding.Add("Error: GetPlaying Info FULL", ex.Message);
                                        Analytics.TrackEvent("GetPlaying Info - CATCH: ", ErrorHolding);
                                    }

                                    break;
                            }
                        }

                        // Uses the same test as SetStationSettings' five-character layout path; it
                        // decides whether iTunes artwork replaces the background or the
                        // now-playing image.
                        bool UseNewTheme = false;

                        if (!String.IsNullOrEmpty(_Station.LogoPosSize) && _Station.LogoPosSize.Length == 5)
                            UseNewTheme = true;

                        Device.BeginInvokeOnMainThread(() =>
                        {
                            // Artwork, background and label are refreshed only when the text has
                            // changed, so a tick that returns the same song leaves the controls as
                            // they are.
                            string oldNowPlaying = labNowPlaying.Text;
                            if (!String.IsNullOrEmpty(NowPLaying))
                            {
                                if (oldNowPlaying != NowPLaying)
                                {
                                    if (!String.IsNullOrEmpty(NowPLayingImg))
                                    {
                                        // The image is replaced only when its URL differs from the
                                        // current source.
                                        if (NowPlayingImg.Source == null || NowPlayingImg.Source.GetValue(UriImageSource.UriProperty).ToString() != NowPLayingImg)
                                        {
                                            // The fades are not awaited, so the new source is set
                                            // at once while both animations are started.
                                            NowPlayingImg.FadeTo(0, 1000);
                                            NowPlayingImg.Source = ImageSource.FromUri(new Uri(NowPLayingImg));
                                            NowPlayingImg.IsVisible = true;
                                            NowPlayingImg.FadeTo(1, 1000);
                                        }
                                    }
                                    else
                                    {
                                        // Without an artwork URL, the image is hidden and an
                                        // artwork lookup is started. ITunesNowPlaying is not
                                        // awaited here.
                                        NowPlayingImg.IsVisible = false;

                                        ITunesNowPlaying(UseNewTheme, Uri.UnescapeDataString(NowPLaying));
                                    }
                                    //MainBackgroundImg
                                    if (!String.IsNullOrEmpty(MainBackgroundImg))
                                    {
                                        // A background from the API takes priority; otherwise the
                                        // station's own background image is restored when it is
                                        // not already shown.
                                        if (imgBackground.Source == null || imgBackground.Source.GetValue(UriImageSource.UriProperty)?.ToString() != MainBackgroundImg)
                                        {
                                            imgBackground.Source = ImageSource.FromUri(new Uri(MainBackgroundImg));
                                            imgBackground.IsVisible = true;
                                        }
                                    }
                                    else
                                    {
                                        if (!String.IsNullOrEmpty(_Station.MainBackgroundImg))
                                        {
                                            if (imgBackground.Source == null || imgBackground.Source.GetValue(UriImageSource.UriProperty)?.ToString() != _Station.MainBackgroundImg)
                                            {
                                                imgBackground.Source = ImageSource.FromUri(new Uri(_Station.MainBackgroundImg));
                                                imgBackground.IsVisible = true;
                                            }
                                        }
                                    }

                                    labNowPlaying.IsVisible = true;
                                    // Percent-escaped text is decoded for display, so "My%20Song"
                                    // is shown as "My Song".
                                    labNowPlaying.Text = Uri.UnescapeDataString(NowPLaying);


                                }
                            }
                            else
                            {
                                // Empty now-playing text hides both the label and its image,
                                // whatever the previous text was.
                                labNowPlaying.IsVisible = false;
                                NowPlayingImg.IsVisible = false;
                            }

                            // The show area is hidden only when both the show name and the show
                            // image are empty.
                            if (String.IsNullOrEmpty(NowShow) && String.IsNullOrEmpty(NowShowImg))
                            {
                                ShowGrid.IsVisible = false;
                            }

                            if (!String.IsNullOrEmpty(NowShow))
                            {
                                if (labShow.Text != NowShow)
                                {
                                    // A new show name shrinks the logo to one row, leaving the
                                    // second star row free for ShowGrid.
                                    Grid.SetRowSpan(imgStationLogo, 1);

                                    labShow.Text = NowShow;
                                    labShow.IsVisible = true;
                                    ShowGrid.IsVisible = true;
                                }
                            }
                            else
                            {
                                labShow.IsVisible = false;
                            }

                            if (!String.IsNullOrEmpty(NowShowImg))
                            {
                                // ExistgIm stays empty when there is no current source, so any new
                                // URL counts as a change.
                                string ExistgIm = String.Empty;
                                if (ShowImg.Source != null)
                                    ExistgIm = ShowImg.Source.GetValue(UriImageSource.UriProperty).ToString();

                                if (ShowImg.Source == null || ExistgIm != NowShowImg)
                                {
                                    ShowGrid.IsVisible = true;
                                    ShowImg.FadeTo(0, 1000);
                                    ShowImg.Source = ImageSource.FromUri(new Uri(NowShowImg));
                                    ShowImg.IsVisible = true;
                                    ShowImg.FadeTo(1, 1000);
                                }
                            }
                            else
                            {
                                // An empty show image hides only the image; ShowGrid stays visible
                                // while a show name is set.
                                ShowImg.IsVisible = false;
                            }
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Dictionary.Add throws on a duplicate key, so this entry is added and
                    // reported only once for each ErrorHolding instance, until another catch block
                    // replaces the dictionary.
                    if (ErrorHolding == null)
                        ErrorHolding = new Dictionary<string, string>();

                    if (!ErrorHolding.ContainsKey("Error: GetPlaying Info From Stream FULL"))
                    {
                        ErrorHolding.Add("Error: GetPlaying Info From Stream FULL", ex.Message);
                        Analytics.TrackEvent("GetPlaying Info From Stream - CATCH: ", ErrorHolding);
                    }
                }

                return true;
            });
        }

        /// <summary>
        /// Sends the same request as stream type 4 of GetPlayingNowInfo but takes only the show
        /// name and image from the first record. The ref values change only when the record has
        /// non-empty fields. Returns true only when a record was returned.
        /// </summary>
        bool GetScheduleInfo(ref PlayingInfo playingInfo, ref string NowShow, ref string NowShowImg)
        {
            try
            {
                string ApiUrl = "https://selrofen.example/api/GetNowPlaying.php";

                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var _client = new RestClient(new Uri(ApiUrl));
                var _request = new RestRequest();
                _request.AddParameter("refreshtime", DateTime.Now.ToBinary());
                _request.AddParameter("at", _Station.accessToken);
                _request.AddParameter("user", Preferences.Get("my_deviceId", string.Empty));

                try
                {
                    _request.AddParameter("deviceName", DeviceInfo.Name);
                    _request.AddParameter("manufacturer", DeviceInfo.Manufacturer);
                    _request.AddParameter("device", DeviceInfo.Model);
                    _request.AddParameter("idiom ", DeviceInfo.Idiom);
                    _request.AddParameter("version", DeviceInfo.VersionString);
                    _request.AddParameter("platform", DeviceInfo.Platform);
                }
                catch (Exception ex)
                {
                    ErrorHolding = new Dictionary<string, string>();
                    ErrorHolding.Add("Error: GetScheduleInfo(adding Parameters)", ex.Message);
                    Analytics.TrackEvent("CATCH: GetScheduleInfo(Addding Parameters)", ErrorHolding);
                }

                var response = _client.Get(_request);

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    List<PlayingInfo> pp = null;
                    try
                    {
                        pp = JsonConvert.DeserializeObject<List<PlayingInfo>>(response.Content);
                    }
                    catch (Exception ex)
                    {
                        ErrorHolding = new Dictionary<string, string>();
                        ErrorHolding.Add("Error: GetScheduleInfo", ex.Message);
                        Analytics.TrackEvent("CATCH: GetScheduleInfo(DeserializeObject)", ErrorHolding);
                    }

                    // playingInfo is assigned even when it is null, so the caller's variable is
                    // cleared when the API returns no records.
                    playingInfo = pp?.FirstOrDefault();
                    if (playingInfo != null)
                    {
                        if (!String.IsNullOrEmpty(playingInfo.onAirShow))
                            NowShow = playingInfo.onAirShow;

                        if (!String.IsNullOrEmpty(playingInfo.onAirShowImage))
                            NowShowImg = playingInfo.onAirShowImage;

                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorHolding = new Dictionary<string, string>();
                ErrorHolding.Add("Error: GetScheduleInfo FULL", ex.Message);
                Analytics.TrackEvent("GetScheduleInfo - CATCH: ", ErrorHolding);
            }

            return false;
        }

        /// <summary>
        /// Searches iTunes for the now-playing text and shows the first result that has artwork.
        /// UseNewTheme puts a larger copy on the background; otherwise the artwork goes into
        /// NowPlayingImg. Any exception while reading or applying the result is caught and ignored.
        /// </summary>
        async Task ITunesNowPlaying(bool UseNewTheme, string NowPlaying)
        {
            // The whole text is escaped into the query, so the newline between artist and title
            // becomes "%0A".
            string CurrentUrl = "https://itunes.apple.com/search?term=" + Uri.EscapeDataString(NowPlaying);

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            var _client = new RestClient(new Uri(CurrentUrl));
            var _request = new RestRequest();

            var response = await _client.GetAsync(_request);

            if (response.StatusCode == HttpStatusCode.OK)
            {
                try
                {
                    ITunesMusic iTunesModel = JsonConvert.DeserializeObject<ITunesMusic>(response.Content);
                    if (iTunesModel != null)
                    {
                        // A result is used only when it has artworkUrl100. A null results list
                        // makes Where throw, and the catch below swallows that exception.
                        Result itune = iTunesModel.results.Where(x => x.artworkUrl100 != null).FirstOrDefault();
                        if (itune != null)
                        {
                            if (UseNewTheme)
                            {
                                await imgBackground.FadeTo(0, 250);
                                // Every "100" in the artwork URL is replaced with "500", so
                                // ".../100x100bb.jpg" becomes ".../500x500bb.jpg".
                                imgBackground.Source = ImageSource.FromUri(new Uri(itune.artworkUrl100.Replace("100", "500")));
                                imgBackground.HorizontalOptions = LayoutOptions.FillAndExpand;
                                imgBackground.VerticalOptions = LayoutOptions.FillAndExpand;
                                imgBackground.Aspect = Aspect.AspectFit;
                                imgBackground.IsVisible = true;
                                imgBackground.FadeTo(1, 1000);
                            }
                            else
                            {
                                // The fade-out is awaited before the source changes, but the
                                // fade-in is not awaited.
                                await NowPlayingImg.FadeTo(0, 250);
                                NowPlayingImg.Source = ImageSource.FromUri(new Uri(itune.artworkUrl100));
                                NowPlayingImg.Aspect = Aspect.AspectFit;
                                NowPlayingImg.IsVisible = true;
                                NowPlayingImg.FadeTo(1, 1000);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                }
            }
        }

        /// <summary>
        /// Shares a link and a title built from the station name; it does nothing until a station
        /// has loaded.
        /// </summary>
        private async void tbShare_Clicked(object sender, EventArgs e)
        {
            if (_Station == null)
                return;

            await Share.RequestAsync(new ShareTextRequest
            {
                Uri = $"https://selrofen.example",
                Title = "Listen to " + _Station.Name + " on SelroFen"
            });
        }

        /// <summary>
        /// The retry tap reloads the page with the current station. While _Station is still null,
        /// this runs the closest-station lookup again.
        /// </summary>
        private void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            labMessageHandle.Text = "Retrying.....";
            LoadScreen(_Station);
        }
    }
}
