/*
 * Builds a wrapping grid of station tiles each time the page appears. It first tries the device's
 * last known position. It then asks the GetStation.php endpoint for a JSON list of stations,
 * sending the position only if one was found. Each station becomes a framed tile showing its logo,
 * its name and its colours. Tapping a tile stops the shared now-playing timer, stores that station
 * as the single favourite, and replaces the app's root page with a tabbed page for it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using RestSharp;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Newtonsoft.Json;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;

namespace DalleLia
{

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class lstStations : ContentPage
    {
        public lstStations()
        {
            InitializeComponent();
            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(this.On<Xamarin.Forms.PlatformConfiguration.iOS>(), true);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Runs on every appearance, so the tile grid is fetched and rebuilt each time the page
            // is shown again.
            ShowScreen();
        }

        /// <summary>
        /// Async void, so its errors can't reach the caller; the outer catch logs them instead. If
        /// no list is obtained, the page keeps whatever content it had before.
        /// </summary>
        private async void ShowScreen()
        {
            try
            {
                List<Station> Stations = null;
                Xamarin.Essentials.Location location = null;

                // Any failure to read the position is logged and leaves location null, which
                // selects the request without coordinates below.
                try
                {
                    location = await Geolocation.GetLastKnownLocationAsync();
                }
                catch (FeatureNotSupportedException fnsEx)
                {
                    Crashes.TrackError(fnsEx, new Dictionary<string, string> { { "StationID", App.DedicatedApp } });
                    // Not supported on device
                }
                catch (PermissionException pEx)
                {
                    Crashes.TrackError(pEx, new Dictionary<string, string> { { "StationID", App.DedicatedApp } });
                    // Handle permission exception
                }
                catch (Exception ex)
                {
                    Analytics.TrackEvent("CATCH: " + ex.Message, null);
                    // Unable to get location
                    Crashes.TrackError(ex, new Dictionary<string, string> { { "StationID", App.DedicatedApp } });
                }


                if (location != null)
                {
                    try
                    {
                        var client = new RestClient(new Uri("https://stations.example/api/"));
                        var request = new RestRequest("GetStation.php", Method.Get);
                        request.AddParameter("v", "1.35");
                        request.AddParameter("long", location.Longitude);
                        request.AddParameter("lat", location.Latitude);
                        // Sends the stored device id, or an empty string if none has been saved
                        // yet.
                        request.AddParameter("user", Preferences.Get("my_deviceId", string.Empty));
                        // The current time as a 64-bit value, so each request carries a different
                        // parameter.
                        request.AddParameter("refreshtime", DateTime.Now.ToBinary());
                        // With a position, a non-empty DedicatedApp is sent as both "at" and
                        // "networked"; without one, it is sent only as "networked".
                        if (!string.IsNullOrEmpty(App.DedicatedApp))
                        {
                            request.AddParameter("at", App.DedicatedApp);
                            request.AddParameter("networked", App.DedicatedApp);
                        }

                        // A synchronous call. A status other than 200 leaves Stations null, so no
                        // tiles are built.
                        var response = client.Get(request);
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            Stations = JsonConvert.DeserializeObject<List<Station>>(response.Content);
                        }
                    }
                    catch (Exception ex)
                    {
                        Analytics.TrackEvent("ShowScreen LstStations" + ex.Message, null);
                    }
                }
                else
                {
                    try
                    {
                        // Restricts the process-wide protocol to TLS 1.2. This is done only on
                        // this path, where no position was found.
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                        var client = new RestClient(new Uri("https://stations.example/api/"));
                        var request = new RestRequest("GetStation.php", Method.Get);
                        request.AddParameter("v", "1.35");
                        request.AddParameter("refreshtime", DateTime.Now.ToBinary());
                        if (!string.IsNullOrEmpty(App.DedicatedApp))
                        {
                            request.AddParameter("networked", App.DedicatedApp);
                        }

                        var response = client.Get(request);
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            Stations = JsonConvert.DeserializeObject<List<Station>>(response.Content);
                        }
                    }
                    catch (Exception ex)
                    {
                        Analytics.TrackEvent("CATCH: " + ex.Message, null);
                    }
                }

                // An empty but non-null list still replaces the page content, with an empty
                // layout.
                if (Stations != null)
                {
                    FlexLayout FinalLayout = new FlexLayout();
                    FinalLayout.JustifyContent = FlexJustify.SpaceEvenly;
                    FinalLayout.Wrap = FlexWrap.Wrap;

                    foreach (Station st in Stations)
                    {
                        // Fills isNetworked on each object, which is then passed whole to the
                        // tapped station's page.
                        if (!string.IsNullOrEmpty(st.networked))
                        {
                            st.isNetworked = true;
                        }
                        else
                        {
                            st.isNetworked = false;
                        }

                        Grid G = new Grid();


                        // RowDefinition 1 is for Logo, Row Definition 2 is for text.
                        G.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4, GridUnitType.Star) });
                        // The star heights give the logo row 4 of every 6 parts. For example, in a
                        // 150-unit grid the logo gets 100 and the name 50.
                        G.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
                        G.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });



                        ColorTypeConverter converter = new ColorTypeConverter();
                        Color C = Color.Black;
                        // The name starts black. It is recoloured only when both the background
                        // and text colours are present, so a custom text colour never appears on
                        // the default background.
                        Label L = new Label
                        {
                            Text = st.Name,
                            HorizontalTextAlignment = TextAlignment.Center,
                            VerticalTextAlignment = TextAlignment.Center
                        };
                        L.TextColor = C;

                        if (!string.IsNullOrEmpty(st.MainBackgroundColor) && !string.IsNullOrEmpty(st.TextColor))
                        {
                            try
                            {
                                // An unparsable colour string throws. The empty catch then keeps
                                // the black already set.
                                C = (Color)converter.ConvertFromInvariantString(st.TextColor);
                                L.TextColor = C;
                            }
                            catch { }
                        }

                        // Add the label to row 1
                        G.Children.Add(L, 0, 1);

                        // TryCreate with Absolute rejects relative paths, so only full addresses
                        // are loaded. Images are cached for five days.
                        if (!string.IsNullOrEmpty(st.Logo) && Uri.TryCreate(st.Logo, UriKind.Absolute, out Uri logo))
                        {
                            // Add the logo to row 0; a logo that is no full address is left out
                            G.Children.Add(new Xamarin.Forms.Image
                            {
                                Source = new UriImageSource
                                {
                                    Uri = logo,
                                    CachingEnabled = true,
                                    CacheValidity = new TimeSpan(5, 0, 0, 0)
                                }
                            }
                                , 0, 0);
                        }

                        TapGestureRecognizer gestureRecognizer = new TapGestureRecognizer();
                        gestureRecognizer.Tapped += (s, e) =>
                        {
                            // C# gives each foreach pass its own st, so each tile's handler loads
                            // the station drawn on that tile.
                            LoadStation(st);
                        };

                        G.GestureRecognizers.Add(gestureRecognizer);

                        Frame F = new Frame();

                        Color B = Color.White;
                        if (!string.IsNullOrEmpty(st.MainBackgroundColor))
                        {
                            try
                            {
                                // If parsing fails, the frame keeps its default background and B
                                // stays unused.
                                B = (Color)converter.ConvertFromInvariantString(st.MainBackgroundColor);
                                F.BackgroundColor = B;
                            }
                            catch { }
                        }

                        F.HasShadow = true;
                        // Fixed 125 by 187 tiles; the FlexLayout wraps them into rows with even
                        // spacing.
                        F.HeightRequest = 187;
                        F.WidthRequest = 125;
                        F.CornerRadius = 20;
                        F.Margin = 1;
                        F.Content = G;

                        FinalLayout.Children.Add(F);
                    }

                    // MainMenu is the container declared in the page's XAML; its content is
                    // replaced as a whole.
                    MainMenu.Content = FinalLayout;
                }
                else
                {
                    Analytics.TrackEvent("Station is null", null);
                }

            }
            catch (Exception ex)
            {
                Analytics.TrackEvent("lstStations Full Catch:" + ex.Message, null);
            }
        }

        private void LoadStation(Station station)
        {
            // The timer is stopped and cleared before the new root page is created, so no earlier
            // timer keeps running alongside it.
            if (App.NowPlayingtimer != null)
            {
                App.NowPlayingtimer.Stop();
                App.NowPlayingtimer = null;
            }

            // Let's just save the favourite for tracking and recommendation purposes
            // We can't check for database action completed as the page will load before the database action is completed.
            // This is why we are saving against page 0
            SaveFav(station);
            // Replacing MainPage discards this page and its navigation history. SaveFav is not
            // awaited, so it may still be running at this point.
            Application.Current.MainPage = new NavigationPage(new MainTabbedPage(station));

        }

        private async void SaveFav(Station station)
        {
            // The store is cleared before the save, so after this method only the new station
            // remains stored. Reversing the two steps would delete the station just saved.
            await App.Database.DeleteAllAsync();
            // A fixed key of 0 means every favourite is written under the same id.
            station.id = 0;
            await App.Database.SaveItemAsync(station);
        }

    }
}
