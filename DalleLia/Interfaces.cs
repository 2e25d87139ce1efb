/*
 * Contracts for platform services: play or stop a stream by URL, rate the app, check or open
 * battery optimization settings, and ask tracking permission.
 */
namespace DalleLia.Services
{
    public interface IStreaming
    {
        void Play(string dataSource);
        void Stop();
    }
}

namespace DalleLia
{
    public interface IAppRating
    {
        void RateApp();
    }

    public interface IBatteryOptimizationService
    {
        void OpenBatteryOptimizationSettings();
        bool IsBatteryOptimizationEnabled();
    }

    public interface IAppTrackingPermission
    {
        bool AskForTrackingPermission();
    }
}
