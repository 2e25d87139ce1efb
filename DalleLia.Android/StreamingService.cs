/*
 * Implements the shared IStreaming interface on Android, registered through the assembly attribute
 * so Xamarin.Forms DependencyService can resolve it; Play starts StreamingBackgroundService with a
 * play action and the data source as an extra, and Stop stops that service.
 */
using Android.App;
using Android.Content;
using DalleLia.Services;

[assembly: Xamarin.Forms.Dependency(typeof(DalleLia.Droid.StreamingService))]
namespace DalleLia.Droid
{
    public class StreamingService : IStreaming
    {
        public void Play(string dataSource)
        {
            var intent = new Intent(Application.Context, typeof(StreamingBackgroundService));
            intent.SetAction("com.xamarin.action.PLAY");
            intent.PutExtra("DS", dataSource);
            Application.Context.StartService(intent);
        }

        public void Stop()
        {
            var intent = new Intent(Application.Context, typeof(StreamingBackgroundService));
            intent.SetAction("com.xamarin.action.STOP");
            // Android's StopService ends the service without delivering this intent to its start
            // handler, so the STOP action set above does not reach the service.
            Application.Context.StopService(intent);
        }
    }
}
