/*
 * Runs radio playback inside an Android started service. Intents carrying a play, pause or stop
 * action and a "DS" stream URI arrive in OnStartCommand, which stores the URI and dispatches to
 * Play, Pause or Stop. A fresh Play creates one MediaPlayer and one media session on first use,
 * sets the data source, requests audio focus, prepares asynchronously, takes a Wi-Fi lock and
 * posts a foreground notification; the Prepared handler then starts audio. The player, the paused
 * flag and the lock are shared state: Pause keeps the loaded stream so the next Play resumes it,
 * while Stop resets the player to idle and drops the lock and the audio focus so the next Play
 * loads the source again. Play, Pause and Stop publish the state to the media session. Audio focus
 * callbacks and player errors go through the same Stop, Pause and Play paths, and failures
 * in the intent and focus handlers are reported to App Center Crashes with the station id.
 */
using Android.App;
using Android.Content;
using Android.Media;
using Android.Media.Session;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.Media;
using Android.Support.V4.Media.Session;
using Android.Net;
using Android.Net.Wifi;
using AndroidX.Core.App;
using System;
using System.Collections.Generic;
using Microsoft.AppCenter.Crashes;
using DalleLia.Droid;

namespace DalleLia.Services
{
    /// <summary>
    /// The intent filter lets the three action strings below reach this service, and the
    /// notification's stop button reuses ActionStop.
    /// </summary>
    [Service]
    [IntentFilter(new string[] { ActionPlay, ActionPause, ActionStop })]
    public class StreamingBackgroundService : Service, AudioManager.IOnAudioFocusChangeListener, MediaPlayer.IOnBufferingUpdateListener, MediaPlayer.IOnErrorListener
    {
        public const string ActionPlay = "com.xamarin.action.PLAY";
        public const string ActionPause = "com.xamarin.action.PAUSE";
        public const string ActionStop = "com.xamarin.action.STOP";

        MediaPlayer player;
        AudioManager audioManager;
        WifiManager wifiManager;
        WifiManager.WifiLock wifiLock;
        MediaSessionCompat mediaSessionCompat;
        // Controller bound to the session made in InitMediaSession; it stays null until the first
        // fresh Play, and MediaPlayerState reads it.
        public MediaControllerCompat mediaControllerCompat;
        // True only between a Pause and the next Play or Stop; it selects Play's resume branch.
        bool paused;
        const int NotificationId = 1;
        ComponentName remoteComponentName;
        string meta;
        // Buffered amount in player time units, not a percentage; see OnBufferingUpdate.
        int buffered;

        public event EventHandlers.MetaReloadedEventHandler MetaReloaded;
        public event EventHandlers.StatusChangedEventHandler StatusChanged;
        public event EventHandlers.BufferingEventHandler Buffering;

        // Returns a PlaybackStateCode as int, or None while the session has no state yet, and can
        // be read only once Play has created the controller.
        public int MediaPlayerState
        {
            get
            {
                if (null == mediaControllerCompat.PlaybackState)
                    return (int)PlaybackStateCode.None;

                return mediaControllerCompat.PlaybackState.State;
            }
        }

        public override void OnCreate()
        {
            base.OnCreate();

            this.audioManager = (AudioManager)GetSystemService(AudioService);
            this.wifiManager = (WifiManager)GetSystemService(WifiService);
            this.remoteComponentName = new ComponentName(Application.ApplicationContext, "LRP");
        }

        // Reads never return null, because a null field reads as an empty string. The setter casts
        // with "as", so a non-string value is stored as null, and each set raises MetaReloaded.
        public object Meta
        {
            get
            {
                if (this.meta == null)
                    this.meta = string.Empty;
                return this.meta;
            }
            private set
            {
                this.meta = value as string;
                OnMetaReloaded(EventArgs.Empty);
            }
        }

        // Session metadata is re-published only when at least one MetaReloaded handler is
        // attached.
        protected virtual void OnMetaReloaded(EventArgs e)
        {
            if (null != MetaReloaded)
            {
                MetaReloaded(this, e);

                UpdateMediaMetadataCompat();
            }
        }

        // Returns -1 when there is no player or the session state is neither Playing nor Paused;
        // otherwise the player's current position.
        public int Position
        {
            get
            {
                if (null == player ||
                    (MediaPlayerState != (int)PlaybackStateCode.Playing && MediaPlayerState != (int)PlaybackStateCode.Paused))
                    return -1;

                return player.CurrentPosition;
            }
        }

        // Uses the same state gate as Position but returns 0 instead of -1.
        public int Duration
        {
            get
            {
                if (null == player ||
                    (MediaPlayerState != (int)PlaybackStateCode.Playing && MediaPlayerState != (int)PlaybackStateCode.Paused))
                    return 0;

                return player.Duration;
            }
        }

        public int Buffered
        {
            get
            {
                if (null == player)
                    return 0;
                return this.buffered;
            }
            private set
            {
                this.buffered = value;

                OnBuffering(EventArgs.Empty);
            }
        }

        protected virtual void OnBuffering(EventArgs e)
        {
            if (null != Buffering)
            {
                Buffering(this, e);
            }
        }

        // Converts the percentage into media time. With a duration of 200000 ms and percent 50,
        // currentBuffered = 200000 * 50 / 100 = 100000. Outside Playing and Paused the duration
        // stays 0, so the result is 0. The setter, and so the Buffering event, runs only when the
        // value changes.
        public void OnBufferingUpdate(MediaPlayer mp, int percent)
        {
            var duration = 0;
            if (MediaPlayerState == (int)PlaybackStateCode.Playing || MediaPlayerState == (int)PlaybackStateCode.Paused)
                duration = mp.Duration;

            var currentBuffered = duration * percent / 100;
            if (currentBuffered != Buffered)
                Buffered = currentBuffered;
        }

        // Publishes the state to the lock-screen session with stop and play as the only advertised
        // actions. It stamps the current Position and elapsed realtime so the position can be
        // extrapolated at speed 1.0. It does nothing before the session and player exist; errors
        // go to the console, and StatusChanged fires only after a successful publish.
        void UpdatePlaybackState(int state)
        {
            if (null == mediaSessionCompat || null == player)
                return;
            try
            {
                PlaybackStateCompat.Builder stateBuilder = new PlaybackStateCompat.Builder()
                    .SetActions(
                        PlaybackStateCompat.ActionStop |
                        PlaybackStateCompat.ActionPlay)
                        .SetState(state, Position, 1.0f, SystemClock.ElapsedRealtime());
                mediaSessionCompat.SetPlaybackState(stateBuilder.Build());
                OnStatusChanged(EventArgs.Empty);
            }
            catch(System.Exception e)
            {
                System.Console.WriteLine(e);
            }            
        }

        protected virtual void OnStatusChanged(EventArgs e)
        {
            if (null != StatusChanged)
            {
                StatusChanged(this, e);
            }
        }

        // Stream URI from the latest start intent; Play parses it when it loads a fresh source.
        string _datasource = string.Empty;

        public override IBinder OnBind(Intent intent)
        {
            return null;
        }

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            // A sticky service can be restarted by the system with a null intent, which is ignored
            // here.
            if (null != intent)
            {
                try
                {
                    // Every command overwrites the stored URI, so a stop or pause intent without
                    // "DS" leaves it empty.
                    _datasource = intent.GetStringExtra("DS") ?? string.Empty;

                    switch (intent.Action)
                    {
                        case ActionPlay: Play(); break;
                        case ActionStop: Stop(); break;
                        case ActionPause: Pause(); break;
                    }                    
                }
                catch (System.Exception ex)
                {
                    // Exceptions from the dispatched command are reported with the station id as a
                    // property instead of ending the service.
                    var props = new Dictionary<string, string>();

                    props.Add("StationID", App.DedicatedApp);
                    Crashes.TrackError(ex, props);                    
                }
            }
            return StartCommandResult.Sticky;
        }

        // Creates the player. Partial wake mode keeps the CPU running during playback. Prepared
        // starts audio once Play's PrepareAsync finishes, and Completion goes through Stop.
        void IntializePlayer()
        {
            player = new MediaPlayer();
            player.SetAudioStreamType(Android.Media.Stream.Music);
            player.SetWakeMode(ApplicationContext, WakeLockFlags.Partial);
            player.Prepared += (sender, args) =>
            {
                player.Start();
                UpdatePlaybackState((int)PlaybackStateCode.Playing);
            };
            player.Completion += (sender, args) =>
            {
                Stop();
            };
            player.SetOnErrorListener(this);
            player.SetOnBufferingUpdateListener(this);
        }

        // Returning true marks the error handled, so MediaPlayer does not also raise Completion.
        // Stop resets the player, so a later Play can set the source again; the session then shows
        // the error.
        public bool OnError(MediaPlayer mp, [GeneratedEnum] MediaError what, int extra)
        {
            Stop();

            UpdatePlaybackState((int)PlaybackStateCode.Error);
            return true;
        }

        async void Play()
        {
            // Resume branch: Pause left the stream loaded and the Wi-Fi lock held, so only the
            // player and the notification are restarted.
            if (paused && player != null)
            {
                paused = false;
                player.Start();
                UpdatePlaybackState((int)PlaybackStateCode.Playing);
                StartForeground();
                UpdateMediaMetadataCompat();
            }
            else
            {
                if (player == null)
                    IntializePlayer();

                if(mediaSessionCompat == null)
                    InitMediaSession();

                // Keeps a repeated play request from reloading a stream that is already running.
                if (player.IsPlaying)
                    return;

                try
                {
                    // Setting a source needs the player in its idle state, which Stop's Reset
                    // provides. An empty or unparsable URI fails here and lands in the catch
                    // below.
                    await player.SetDataSourceAsync(ApplicationContext, Android.Net.Uri.Parse(_datasource));

                    var focusResult = audioManager.RequestAudioFocus(
                        this,
                        Android.Media.Stream.Music,
                        AudioFocus.Gain);

                    // A refused focus request is only logged, and playback goes ahead anyway.
                    if (focusResult != AudioFocusRequest.Granted)
                    {
                        Console.WriteLine("Could not get audio focus");
                    }                    
                    
                    // Returns at once; the Prepared handler set in IntializePlayer starts playback
                    // when preparation completes.
                    player.PrepareAsync();
                    AquireWifiLock();
                    StartForeground();
                    
                }
                catch (System.Exception ex)
                {
                    Console.WriteLine("Unable to start playback: " + ex);
                }
            }
        }

        private void InitMediaSession()
        {
            try
            {
                // The session is built once. Its controller shares the session token, so states
                // set on the session show up in MediaPlayerState.
                if (mediaSessionCompat == null)
                {
                    Intent sessionIntent = new Intent(ApplicationContext, typeof(MainActivity));
                    PendingIntent sessionPendingIntent = PendingIntent.GetActivity(ApplicationContext, 0, sessionIntent, 0);

                    mediaSessionCompat = new MediaSessionCompat(
                        ApplicationContext,
                        "XamarinStreamingAudio",
                        remoteComponentName,
                        sessionPendingIntent);
                    mediaControllerCompat = new MediaControllerCompat(ApplicationContext, mediaSessionCompat.SessionToken);
                }
                mediaSessionCompat.Active = true;
            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        // With a retriever, artist and title are read from it. Without one, the session's current
        // artist and title are rebuilt and set again, or nothing happens if the session has no
        // metadata yet.
        void UpdateMediaMetadataCompat(MediaMetadataRetriever metaRetriever = null)
        {
            if (null == mediaSessionCompat)
                return;

            MediaMetadataCompat.Builder metadataBuilder = new MediaMetadataCompat.Builder();
            if (metaRetriever != null)
            {
                metadataBuilder
                    .PutString(MediaMetadataCompat.MetadataKeyArtist, metaRetriever.ExtractMetadata(MetadataKey.Artist))
                    .PutString(MediaMetadataCompat.MetadataKeyTitle, metaRetriever.ExtractMetadata(MetadataKey.Title));
            }
            else
            {
                if (null == mediaSessionCompat.Controller.Metadata)
                    return;

                metadataBuilder
                      .PutString(MediaMetadataCompat.MetadataKeyArtist, mediaSessionCompat.Controller.Metadata.GetString(MediaMetadataCompat.MetadataKeyArtist))
                      .PutString(MediaMetadataCompat.MetadataKeyTitle, mediaSessionCompat.Controller.Metadata.GetString(MediaMetadataCompat.MetadataKeyTitle));
            }


            mediaSessionCompat.SetMetadata(metadataBuilder.Build());
        }

        void StartForeground()
        {
            var pendingIntent = PendingIntent.GetActivity(ApplicationContext, 0, new Intent(ApplicationContext, typeof(MainActivity)), PendingIntentFlags.UpdateCurrent);

            Notification notification = null;
            // Android 8.0 and later need a notification channel, and creating an existing channel
            // id again changes nothing. Older versions get a notification without the stop button.
            if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {

                var notificationChannelId = "com.MibeVo.dallelia";
                var notificationChannel = new NotificationChannel(notificationChannelId, "Local Radio Player", NotificationImportance.Default);
                var notificationManager = (NotificationManager)GetSystemService(NotificationService);
                notificationManager.CreateNotificationChannel(notificationChannel);

                NotificationCompat.Builder notif = new NotificationCompat.Builder(this, notificationChannelId);

                // The STOP action sends ActionStop back to this service through OnStartCommand.
                // Request code 1 keeps this pending intent apart from the content intent, which
                // uses 0.
                Intent stopRadioIntent = new Intent(ApplicationContext, typeof(StreamingBackgroundService));
                stopRadioIntent.SetAction(StreamingBackgroundService.ActionStop);
                PendingIntent stopRadioPendingIntent = PendingIntent.GetService(ApplicationContext, 1, stopRadioIntent, PendingIntentFlags.CancelCurrent);

                notification = notif.SetOngoing(true)
                    .SetContentTitle("Local Radio Player")
                    .SetContentText("Listening Live")
                    .SetSmallIcon(Resource.Drawable.radiowhitetransparent)
                    .AddAction(Resource.Drawable.mobile_off_512, "STOP", stopRadioPendingIntent)
                    .SetContentIntent(pendingIntent)
                    .SetOngoing(true)
                    .Build();
            }
            else
            {
                notification = new Notification.Builder(this)
                    .SetContentTitle("Local Radio Player")
                    .SetContentText("Listening Live")
                    .SetSmallIcon(Resource.Drawable.radiowhitetransparent)
                    .SetContentIntent(pendingIntent)
                    .SetOngoing(true)
                    .Build();
            }

            // Running in the foreground with id 936 keeps the notification shown and makes the
            // system less likely to kill the service while it streams.
            StartForeground(936, notification);
        }

        void Pause()
        {
            if (null == player)
                return;

            // Only a playing stream is marked paused, so that after Stop the next Play loads the
            // source again.
            if (player.IsPlaying)
            {
                player.Pause();
                paused = true;
                UpdatePlaybackState((int)PlaybackStateCode.Paused);
            }

            // Removes the notification and leaves the foreground state while paused; the stream
            // and the Wi-Fi lock are kept.
            StopForeground(true);
        }

        void Stop()
        {
            if (null == player)
                return;

            if (player.IsPlaying)
                player.Stop();

            // Reset returns the player to idle but keeps the instance for reuse; only OnDestroy
            // releases it.
            player.Reset();
            paused = false;
            UpdatePlaybackState((int)PlaybackStateCode.Stopped);
            StopForeground(true);
            ReleaseWifiLock();
            audioManager.AbandonAudioFocus(this);
        }

        void AquireWifiLock()
        {
            // The lock is created on first use. ReleaseWifiLock nulls it, so the next acquire
            // creates a new one.
            if (null == wifiLock)
            {
                wifiLock = wifiManager.CreateWifiLock(WifiMode.Full, "xamarin_wifi_lock");
            }
            wifiLock.Acquire();
        }

        void ReleaseWifiLock()
        {
            if (null == wifiLock)
                return;

            wifiLock.Release();
            wifiLock = null;
        }

        public override void OnDestroy()
        {
            base.OnDestroy();

            if (null != player)
            {
                // Frees the native player; the next Play would create a new one.
                player.Release();
                player = null;
            }
            ReleaseWifiLock();
            audioManager.AbandonAudioFocus(this);
            mediaSessionCompat?.Release();
        }

        public void OnAudioFocusChange(AudioFocus focusChange)
        {
            try
            {
                // Any exception in these branches is reported to Crashes instead of reaching the
                // audio system.
                switch (focusChange)
                {
                    case AudioFocus.Loss:
                        //We have lost focus stop!
                        Stop();
                        break;
                    case AudioFocus.LossTransient:
                        //We have lost focus for a short time, but likely to resume so pause
                        Pause();
                        break;
                    case AudioFocus.LossTransientCanDuck:
                        //We have lost focus but should till play at a muted 10% volume
                        if (player.IsPlaying)
                            player.SetVolume(0.1f, 0.1f);
                        break;
                    case AudioFocus.Gain:
                        //We have gained focus: a paused stream resumes as Play's resume branch does
                        if (player == null)
                            IntializePlayer();

                        if (paused && !player.IsPlaying)
                            Play();

                        player.SetVolume(1.0f, 1.0f);//Turn it up!
                        break;
                    // Transient gains need no action here.
                    case AudioFocus.GainTransient:
                        break;
                    case AudioFocus.GainTransientExclusive:
                        break;
                    case AudioFocus.GainTransientMayDuck:
                        break;
                }
            }
            catch (System.Exception e)
            {
                var props = new Dictionary<string, string>();

                props.Add("StationID", App.DedicatedApp);
                Crashes.TrackError(e, props);
            }
        }
    }
}
