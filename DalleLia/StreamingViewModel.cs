/*
 * Turns play and stop requests into calls on the IStreaming that DependencyService resolves, then
 * sets the two bound flags so that after Play or Stop exactly one of them is true. Each setter
 * raises PropertyChanged with its own name through CallerMemberName, so each binding refreshes on
 * its own. The flags change only after the platform call returns, so if that call throws, the
 * buttons stay as they were.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using DalleLia.Services;
using Xamarin.Forms;

namespace DalleLia
{
    /// <summary>
    /// Bound by NowPlayingPage: plays and stops the stream, and shows either the play or the stop button.
    /// </summary>
    public class StreamingViewModel : INotifyPropertyChanged
    {
        bool displayPlay = true;
        bool displayPauseStop;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool DisplayPlay
        {
            get { return displayPlay; }
            set { displayPlay = value; OnPropertyChanged(); }
        }

        public bool DisplayPauseStop
        {
            get { return displayPauseStop; }
            set { displayPauseStop = value; OnPropertyChanged(); }
        }

        public void Play(string url)
        {
            DependencyService.Get<IStreaming>().Play(url);
            DisplayPlay = false;
            DisplayPauseStop = true;
        }

        public void Stop()
        {
            DependencyService.Get<IStreaming>().Stop();
            DisplayPlay = true;
            DisplayPauseStop = false;
        }

        void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
