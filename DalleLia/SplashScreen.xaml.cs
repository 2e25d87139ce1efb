/*
 * Shows the splash page's logos, choosing between remote images named by stored preferences and
 * the bundled Logo512.png, depending on whether App.DedicatedApp is set. The constructor starts
 * LoadScreen without awaiting it. Because LoadScreen awaits nothing, it finishes during
 * construction, while each unawaited FadeTo plays on its own. Failures are reported through
 * Crashes.TrackError, tagged with App.DedicatedApp, instead of being thrown.
 */
using Microsoft.AppCenter.Crashes;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace DalleLia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SplashScreen : ContentPage
    {
        public SplashScreen()
        {
            InitializeComponent();

            LoadScreen();
        }

        /// <summary>
        /// Returns true only after the user dismisses an alert for a non-empty message. A null or
        /// empty message shows nothing and returns false.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> ShowError(string Error)
        {
            if (!string.IsNullOrEmpty(Error))
            {
                await DisplayAlert("Error", Error, "OK");

                return true;
            }
            else
            {
                return false;
            }
        }

        private async void LoadScreen()
        {
            try
            {
                if (!string.IsNullOrEmpty(App.DedicatedApp))
                {
#region Bottom Logo
                    // This has its own try, so an SSText value that new Uri rejects only skips the
                    // bottom-left logo, and the top logo is still set.
                    try
                    {
                        var ssText = Preferences.Get("SSText", "");

                        if (!string.IsNullOrEmpty(ssText))
                        {
                            imgBottomLeftLogo.Source = ImageSource.FromUri(new System.Uri(ssText));
                            // Setting opacity to 0 before showing the image lets FadeTo animate it
                            // in over 1000 ms instead of having it appear at once.
                            imgBottomLeftLogo.Opacity = 0;
                            imgBottomLeftLogo.IsVisible = true;
                            imgBottomLeftLogo.FadeTo(1, 1000);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        Crashes.TrackError(ex, new System.Collections.Generic.Dictionary<string, string> { { "Splash Screen SSText", App.DedicatedApp } });
                    }
                    #endregion

#region Top Logo
                    var ssImg = Preferences.Get("SSImg", "");

                    if (!string.IsNullOrEmpty(ssImg))
                    {
                        imgTopLogo.Source = ImageSource.FromUri(new System.Uri(ssImg));
                        imgTopLogo.Opacity = 0;
                        imgTopLogo.IsVisible = true;
                        imgTopLogo.FadeTo(1, 1000);

                        // When a remote top logo is used, the bundled logo moves to the
                        // bottom-right so it still appears.
                        imgBottomRightLogo.Source = ImageSource.FromFile("Logo512.png");
                        imgBottomRightLogo.Opacity = 0;
                        imgBottomRightLogo.IsVisible = true;
                        imgBottomRightLogo.FadeTo(1, 1000);
                    }
                    else
                    {
                        imgTopLogo.Source = ImageSource.FromFile("Logo512.png");
                        imgTopLogo.Opacity = 0;
                        imgTopLogo.IsVisible = true;
                        imgTopLogo.FadeTo(1, 1000);
                    }

                    #endregion
                }
                else
                {
                    imgTopLogo.Source = ImageSource.FromFile("Logo512.png");
                    imgTopLogo.Opacity = 0;
                    imgTopLogo.IsVisible = true;
                    imgTopLogo.FadeTo(1, 1000);
                }
            }
            catch (System.Exception ex)
            {
                Crashes.TrackError(ex, new System.Collections.Generic.Dictionary<string, string> { { "Splash Screen Full Crash", App.DedicatedApp } });
            }
        }
    }
}
