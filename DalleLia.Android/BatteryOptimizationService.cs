/*
 * Registers with the Xamarin.Forms dependency service an Android implementation that opens the
 * system battery-optimization settings screen and reports whether the app is still subject to
 * battery optimization.
 */
using Android;
using Android.Content;
using Android.OS;

[assembly: Xamarin.Forms.Dependency(typeof(DalleLia.Droid.BatteryOptimizationService))]

namespace DalleLia.Droid
{
    public class BatteryOptimizationService : IBatteryOptimizationService
    {
        public void OpenBatteryOptimizationSettings()
        {
            var intent = new Intent();
            intent.SetAction(Android.Provider.Settings.ActionIgnoreBatteryOptimizationSettings);
            Xamarin.Forms.Forms.Context.StartActivity(intent);
        }

        public bool IsBatteryOptimizationEnabled()
        {
            if (Build.VERSION.SdkInt >= BuildVersionCodes.M) // Android 6.0+
            {
                var powerManager = (PowerManager)Xamarin.Forms.Forms.Context.GetSystemService(Context.PowerService);
                // The platform call returns true when the app is exempt, so its negation means
                // optimization applies.
                return !powerManager.IsIgnoringBatteryOptimizations(Xamarin.Forms.Forms.Context.PackageName);
            }
            // Below Android 6.0, this reports false.
            return false;
        }
    }
}
