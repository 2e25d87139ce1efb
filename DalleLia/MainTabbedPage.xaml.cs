/*
 * Builds the tabs of the station's main page from a button list fetched once from a remote
 * endpoint. The fetched list is passed to the Live page and used to override the title and icon of
 * the built-in tabs (Live, Message, Info, Website, Search). Every other fetched button becomes an
 * extra Info tab. Tabs appear in the order they are added, with Search last. Any exception is sent
 * to analytics, and the page keeps whatever tabs were added before the failure.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AppCenter.Analytics;
using RestSharp;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DalleLia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainTabbedPage : TabbedPage
    {
        public MainTabbedPage(Station currentStation)
        {
            InitializeComponent();
            // Tabs are added to MainTabbed, which is only available after InitializeComponent has
            // run.
            LoadMenu(currentStation);
        }

        private void LoadMenu(Station currentStation)
        {
            try
            {
                List<StationButton> buttons = null;
                // Without internet, buttons stays null and every tab falls back to its built-in
                // default.
                if (Connectivity.NetworkAccess == NetworkAccess.Internet)
                {
                    string url = "https://stationhost.example/api/GetButtons.php";
                    try
                    {
                        var client = new RestClient(new Uri(url));
                        var request = new RestRequest();
                        request.AddParameter("accesstoken", currentStation.accessToken);
                        // The value comes from the current time, so the query string changes on
                        // each call.
                        request.AddParameter("refreshtime", DateTime.Now.ToBinary());
                        // This is a synchronous call, so the constructor waits here until the
                        // request completes or fails.
                        var response = client.Get(request);
                        if (response != null)
                        {
                            if (response.StatusCode == HttpStatusCode.OK)
                            {
                                // Only a 200 response is parsed. Any other status leaves buttons
                                // null, the same result as having no network.
                                buttons = JsonConvert.DeserializeObject<List<StationButton>>(response.Content);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Analytics.TrackEvent("CATCH: couldnt get buttons" + ex.Message);
                    }
                }

                StationButton MenuItem;

                //Stream
                NavigationPage mnpLive = new NavigationPage(new NowPlayingPage(currentStation, buttons));
                // NowPlayingPage receives the list before the null check below, so it may receive
                // null. CreateMenuItem substitutes an empty list on its own.
                CreateMenuItem("BtnHome", "Live", "home.png", currentStation, buttons, mnpLive, out MenuItem);

                // The Where filters below need a non-null list. An empty list means only default
                // tabs are built.
                if (buttons == null) buttons = new List<StationButton>();

                //Message
                if (buttons.Where(x => x.url.Contains("BtnMessageStudiohttp")).FirstOrDefault() == null)
                {
                    NavigationPage mnpMessageStudio = new NavigationPage(new Message(currentStation));
                    CreateMenuItem("BtnMessageStudio", "Message", "sendemail.png", currentStation, buttons, mnpMessageStudio, out MenuItem);
                }

                //Info
                if (buttons.Where(x => x.url.Contains("BtnInfohttp")).FirstOrDefault() == null)
                {
                    NavigationPage mnpInfo;
                    // The long description is preferred, with the short one as the fallback. The
                    // url argument is empty, so the page shows text only.
                    if (!string.IsNullOrEmpty(currentStation.LongDescription))
                    {
                        mnpInfo = new NavigationPage(new Info(currentStation.TextColor, currentStation.BackgroundColor, currentStation.LongDescription, ""));
                    }
                    else
                    {
                        mnpInfo = new NavigationPage(new Info(currentStation.TextColor, currentStation.BackgroundColor, currentStation.ShortDescription, ""));
                    }
                    CreateMenuItem("BtnInfo", "Info", "info.png", currentStation, buttons, mnpInfo, out MenuItem);
                }

                //Website
                if (buttons.Where(x => x.url.Contains("BtnWebsitehttp")).FirstOrDefault() == null)
                {
                    // On iOS the Website tab is added only if the tracking permission request
                    // returns true. Otherwise no Website tab is created at all.
                    if (Device.RuntimePlatform == "iOS")
                    {
                        var svc = DependencyService.Get<IAppTrackingPermission>();
                        var allowed = svc.AskForTrackingPermission();
                        if (allowed)
                        {
                            NavigationPage mnpWebsite = new NavigationPage(new Info(currentStation.TextColor, currentStation.BackgroundColor, string.Empty, currentStation.Website));
                            CreateMenuItem("BtnWebsite", "Website", "website.png", currentStation, buttons, mnpWebsite, out MenuItem);
                        }
                    }
                    else
                    {
                        NavigationPage mnpWebsite = new NavigationPage(new Info(currentStation.TextColor, currentStation.BackgroundColor, string.Empty, currentStation.Website));
                        CreateMenuItem("BtnWebsite", "Website", "website.png", currentStation, buttons, mnpWebsite, out MenuItem);
                    }
                }

                //Magic Menu
                var lst = buttons.Where(x => x.url != "BtnSearch"
                                          && x.url != "BtnHome"
                                          && x.url != "BtnMessageStudio"
                                          && x.url != "BtnInfo"
                                          && x.url != "BtnWebsite"
                                          && x.url != "BtnPlay"
                                          && x.url != "BtnStop");
                foreach (StationButton btn in lst)
                {
                    if (Device.RuntimePlatform == "iOS")
                    {
                        // The permission request runs once for each extra button. A denial skips
                        // that button's tab only.
                        var svc = DependencyService.Get<IAppTrackingPermission>();
                        var allowed = svc.AskForTrackingPermission();
                        if (allowed)
                        {
                            // Strips the marker prefixes so only the embedded link is left. For
                            // example, "BtnWebsitehttp..." becomes "http...", and a url with no
                            // marker passes through unchanged.
                            string s = btn.url.Replace("BtnInfo", "")
                                              .Replace("BtnWebsite", "")
                                              .Replace("BtnMessageStudio", "");
                            NavigationPage mnpInfo = new NavigationPage(new Info(currentStation.TextColor, currentStation.BackgroundColor, btn.content, s));
                            // new Uri throws on a malformed buttonurl. The outer catch then stops
                            // all remaining tabs, including Search.
                            mnpInfo.IconImageSource = ImageSource.FromUri(new Uri(btn.buttonurl));
                            mnpInfo.Title = btn.AppText;
                            MainTabbed.Children.Add(mnpInfo);
                        }
                    }
                    else
                    {
                        string s = btn.url.Replace("BtnInfo", "")
                                              .Replace("BtnWebsite", "")
                                              .Replace("BtnMessageStudio", "");
                        NavigationPage mnpInfo = new NavigationPage(new Info(currentStation.TextColor, currentStation.BackgroundColor, btn.content, s));
                        mnpInfo.IconImageSource = ImageSource.FromUri(new Uri(btn.buttonurl));
                        mnpInfo.Title = btn.AppText;
                        MainTabbed.Children.Add(mnpInfo);
                    }
                }

                //Search
                if (string.IsNullOrEmpty(App.DedicatedApp) || (!string.IsNullOrEmpty(App.DedicatedApp) && currentStation.isNetworked == true))
                {
                    // This uses a substring match, unlike CreateMenuItem's exact match, so any url
                    // containing "BtnSearch" supplies this tab's icon and title.
                    StationButton BtnSearch = buttons.Where(x => x.url.Contains("BtnSearch")).FirstOrDefault();
                    if (BtnSearch == null)
                    {
                        NavigationPage mnpSearch = new NavigationPage(new lstStations());
                        CreateMenuItem("BtnSearch", "Search", "search.png", currentStation, buttons, mnpSearch, out MenuItem);
                    }
                    else
                    {
                        NavigationPage mnpSearch = new NavigationPage(new lstStations());
                        mnpSearch.IconImageSource = ImageSource.FromUri(new Uri(BtnSearch.buttonurl));
                        mnpSearch.Title = BtnSearch.AppText;
                        MainTabbed.Children.Add(mnpSearch);
                    }
                }
            }
            catch (Exception ex)
            {
                Analytics.TrackEvent("CATCH: couldnt create buttons" + ex.Message);
            }
        }

        public async Task ShareUri(string uri)
        {
            // Opens the platform share sheet with the given link and a fixed title.
            await Share.RequestAsync(new ShareTextRequest
            {
                Uri = uri,
                Title = "Share Web Link"
            });
        }

        /// <summary>
        /// Create a Menu Item using the defaults, or if defaults have been overridden on the CMS, use the CMS values
        /// </summary>
        private void CreateMenuItem(string BtnInternalName, string ButtonDefaultText, string ButtonDefaultImage, Station currentStation, List<StationButton> lstButtons, NavigationPage navigationPage, out StationButton menuItem)
        {
            // Lets callers pass the raw fetch result, which may be null.
            if (lstButtons == null) lstButtons = new List<StationButton>();
            // The comparison is case-insensitive and exact. For example, "btnhome" matches
            // "BtnHome". If there are duplicates, the first one in the list wins.
            menuItem = lstButtons.Where(x => x.url.ToLower() == BtnInternalName.ToLower()).FirstOrDefault();
            if (menuItem != null)
            {
                // A malformed buttonurl throws here, before the tab is added. The exception
                // reaches LoadMenu's catch.
                navigationPage.IconImageSource = ImageSource.FromUri(new Uri(menuItem.buttonurl));
                navigationPage.Title = menuItem.AppText;
            }
            else
            {
                // The default image is a bundled file name, converted to an image source
                // implicitly.
                navigationPage.IconImageSource = ButtonDefaultImage;
                navigationPage.Title = ButtonDefaultText;
            }
            // Appending here fixes the tab order to the order of the calls in LoadMenu.
            MainTabbed.Children.Add(navigationPage);
        }
    }
}
