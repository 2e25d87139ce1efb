using DalleLia.Droid;
using Microsoft.AppCenter.Analytics;
using Android.Content;
using Android.Net;
using Android.App;
using Android.Content.PM;
using Java.Lang;

[assembly: Xamarin.Forms.Dependency(
    typeof(AppRating))]
namespace DalleLia.Droid
{
    public class AppRating : IAppRating
    {
        #region Implementation of IAppRating

        public void RateApp()
        {
            var context = Android.App.Application.Context;
            var uri = "market://details?id=" + context?.PackageName;
            try
            {
                // Check whether Google Play Store is installed or not:
                context.PackageManager.GetPackageInfo(
            "com.android.vending",
            PackageInfoFlags.Activities);
                // Launch Play Store via 'market://' Uri
                var myAppLinkToMarket = new Intent(
                    Intent.ActionView,
                    Uri.Parse(uri));
                // NewTask is needed because the activity is started from the application context,
                // not from an activity.
                myAppLinkToMarket.AddFlags(ActivityFlags.ResetTaskIfNeeded |
                                           ActivityFlags.NewTask);
                context.StartActivity(myAppLinkToMarket);
            }
            catch (PackageManager.NameNotFoundException ex)
            {
                Analytics.TrackEvent("CATCH: " + ex.Message);
            }
            catch (ActivityNotFoundException ex)
            {
                Analytics.TrackEvent("CATCH: " + ex.Message);
                // The browser fallback uses a fixed package id rather than the running package
                // name.
                var url = "https://play.google.com/store/apps/details?id=com.MibeVo.dallelia";
                var appLink = new Intent(
                    Intent.ActionView,
                    Uri.Parse(url));
                appLink.AddFlags(ActivityFlags.ResetTaskIfNeeded |
                                 ActivityFlags.NewTask);
                context.StartActivity(appLink);
            }
        }


        #endregion

    }
}
