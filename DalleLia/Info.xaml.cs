/*
 * Shows either an HTML string or a web address in a web view, and colours the navigation bar from
 * colour strings. The constructor only stores its arguments; OnAppearing reads them each time the
 * page appears to pick the web view source and apply the bar colours. While the user browses, the
 * Navigating handler hands links with app schemes to the operating system instead of loading them.
 * On Android a settings button is shown that explains battery optimization and then opens the
 * device settings for it.
 */
using Microsoft.AppCenter.Crashes;
using System;
using System.Web;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

namespace DalleLia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Info : ContentPage
    {
        string _html = String.Empty;
        string _url = String.Empty;
        private string barBackgroundColor = String.Empty;
        private string barTextColor = String.Empty;
        /// <summary>
        /// An empty url, the default, makes OnAppearing show the html argument instead.
        /// </summary>
        public Info(string textcolour, string backcolour, string html, string url = "")
        {
            InitializeComponent();
            _html = html;
            _url = url;
            barBackgroundColor = backcolour;
            barTextColor = textcolour;
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Null or empty counts as no address; the HTML is entity-decoded first, so "&lt;b&gt;"
            // in the argument is rendered as a bold tag.
            if (String.IsNullOrEmpty(_url))
            {
                HtmlWebViewSource htmlSource = new HtmlWebViewSource();
                htmlSource.Html = HttpUtility.HtmlDecode(_html);
                Infowebview.Source = htmlSource;
            }
            else
            {
                if (Device.RuntimePlatform == "iOS")
                {
                    // On iOS the address loads only when the tracking permission service returns
                    // true; otherwise a fixed message page replaces it.
                    if (DependencyService.Get<IAppTrackingPermission>().AskForTrackingPermission())
                    {
                        Infowebview.Source = _url;
                    }
                    else
                    {
                        HtmlWebViewSource noperm = new HtmlWebViewSource();
                        noperm.Html = HttpUtility.HtmlDecode("Tracking Permission Not Given");
                        Infowebview.Source = noperm;
                    }
                }
                else
                {
                    Infowebview.Source = _url;
                }
            }
            // A colour is applied only when its string is non-empty and converts; a failed
            // conversion, or a main page that is not a NavigationPage, throws inside the try, and
            // the empty catch leaves the bar as it was.
            ColorTypeConverter colorTypeConverter = new ColorTypeConverter();
            Color barBackgroundColorValue = Color.White;
            Color barTextColorValue = Color.Black;
            if (!string.IsNullOrEmpty(barBackgroundColor))
            {
                try
                {
                    // For example "#FF0000" converts to red, and that value is then set on the
                    // bar.
                    barBackgroundColorValue = (Color)colorTypeConverter.ConvertFromInvariantString(barBackgroundColor);
                    ((Xamarin.Forms.NavigationPage)Application.Current.MainPage).BarBackgroundColor = barBackgroundColorValue;
                }
                catch { }
            }
            if (!string.IsNullOrEmpty(barTextColor))
            {
                try
                {
                    barTextColorValue = (Color)colorTypeConverter.ConvertFromInvariantString(barTextColor);
                    ((Xamarin.Forms.NavigationPage)Application.Current.MainPage).BarTextColor = barTextColorValue;
                }
                catch { }
            }
        }

        /// <summary>
        /// Runs for every navigation of the web view, including the initial load of the source.
        /// </summary>
        private async void Infowebview_Navigating(object sender, WebNavigatingEventArgs e)
        {
            string url = e.Url;
            string preParseUrl = e.Url;

            // The button visibility is set again on each navigation, so it first appears once the
            // web view starts navigating.
            if (Device.OS == TargetPlatform.Android)
            {
                // Settings button will be visible for Android.
                btnOtherSettings.IsVisible = true;
            }
            else
            {
                btnOtherSettings.IsVisible = false;
            }

            // For the embedded webview to work as expected, we need to redirect facebook urls to webmodel/f urls.
            // Forcing the native Facebook app to be loaded 
            if (url.Contains("facebook.com"))
            {
                preParseUrl = "fb://facewebmodal/f?" + url ;
            }

            string appUrlPrefix = "fb://";
            string whatsappPrefix = "whatsapp://";
            string telPrefix = "tel://";


            if (preParseUrl.Contains(appUrlPrefix) || preParseUrl.StartsWith(whatsappPrefix, StringComparison.InvariantCultureIgnoreCase) || preParseUrl.StartsWith(telPrefix, StringComparison.InvariantCultureIgnoreCase))
            {
                // The app, or else the browser, opens the link, so the webview doesn't load it. This is
                // set before the first await, while the webview still reads it.
                e.Cancel = true;
                try
                {
                    // The rewritten app URL is tried first; if nothing can open it, the unmodified
                    // url goes to the browser.
                    bool launched = await Launcher.TryOpenAsync(new Uri(preParseUrl));
                    if (!launched)
                    {
                        await Browser.OpenAsync(new Uri(url));
                    }
                }
                catch (Exception exc) when (exc.Message.StartsWith("No Activity found to handle Intent", StringComparison.InvariantCulture))
                {
                    // Only exceptions whose message starts with that text are caught and written
                    // to the console.
                    Console.WriteLine(exc);
                }

            }
        }

        private async void btnOtherSettings_Clicked(object sender, EventArgs e)
        {
            if (Device.OS == TargetPlatform.Android)
            {
                // The alert is awaited, so the settings screen opens only after the user taps OK.
                await DisplayAlert("Improve App Performance",
                    "To ensure smooth and uninterrupted usage of the audio, we recommend whitelisting it from battery optimizations. This will prevent your device from automatically restricting background activities, ensuring timely notifications and uninterrupted functionality.\r\n\r\nInstructions:\r\n\r\nTap \"OK\" to open battery optimization settings.\r\nFind our app in the list of apps.\r\nSelect \"Don't optimize\" or \"Allow\" to whitelist it.\r\nConfirm your selection to save changes.\r\nThank you for helping us provide the best experience possible!",
                   "OK");
                DependencyService.Get<IBatteryOptimizationService>().OpenBatteryOptimizationSettings();
            }
        }
    }
}
