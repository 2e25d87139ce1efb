// Stand-in for Android.Media and the support media session library. MediaPlayer really reads its
// data source over HTTP: PrepareAsync opens it and raises Prepared, Start keeps reading in the
// background (IsPlaying stays true while it does), a failed read goes to the error listener, the
// end of the stream raises Completion. Events come back on the thread that made the player.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.Runtime;

namespace Android.Media
{
    public enum Stream { Music = 3 }
    public enum MediaError { Unknown = 1, Io = -1004 }
    public enum MetadataKey { Artist = 2, Title = 7 }
    public enum AudioFocusRequest { Failed = 0, Granted = 1 }
    public enum AudioFocus
    {
        Gain = 1, GainTransient = 2, GainTransientMayDuck = 3, GainTransientExclusive = 4,
        Loss = -1, LossTransient = -2, LossTransientCanDuck = -3
    }

    public class AudioManager : Java.Lang.Object
    {
        public interface IOnAudioFocusChangeListener
        {
            void OnAudioFocusChange([GeneratedEnum] AudioFocus focusChange);
        }

        // The listener that last requested the focus; focus changes go to it.
        public static IOnAudioFocusChangeListener FocusListener { get; private set; }

        public AudioFocusRequest RequestAudioFocus(IOnAudioFocusChangeListener listener, Stream streamType, AudioFocus durationHint)
        {
            FocusListener = listener;
            Console.WriteLine("[android] audio focus requested: " + durationHint);
            // Always granted here, while Android can refuse with Failed, for example during a
            // phone call.
            return AudioFocusRequest.Granted;
        }

        public AudioFocusRequest AbandonAudioFocus(IOnAudioFocusChangeListener listener)
        {
            if (FocusListener == listener)
                FocusListener = null;
            Console.WriteLine("[android] audio focus abandoned");
            return AudioFocusRequest.Granted;
        }
    }

    public class MediaMetadataRetriever
    {
        readonly Dictionary<MetadataKey, string> metadata = new Dictionary<MetadataKey, string>();
        /// <summary>
        /// Nothing ever fills this map, so every key gives null here; Android reads the metadata
        /// from a data source set on the retriever first.
        /// </summary>
        public string ExtractMetadata(MetadataKey key) => metadata.TryGetValue(key, out string value) ? value : null;
    }

    public class MediaPlayer : Java.Lang.Object
    {
        public interface IOnErrorListener
        {
            bool OnError(MediaPlayer mp, [GeneratedEnum] MediaError what, int extra);
        }

        public interface IOnBufferingUpdateListener
        {
            void OnBufferingUpdate(MediaPlayer mp, int percent);
        }

        static readonly HttpClient http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        readonly SynchronizationContext events = SynchronizationContext.Current;
        IOnErrorListener errorListener;
        string source;
        System.IO.Stream body;
        CancellationTokenSource reading;
        long bytesRead;

        public event EventHandler Prepared;
        public event EventHandler Completion;

        public bool IsPlaying { get; private set; }
        public int CurrentPosition { get; private set; }
        public int Duration => 0;

        public void SetAudioStreamType(Stream streamType) { }
        /// <summary>
        /// Ignored here, while Android makes the player hold a wake lock of this kind while it
        /// plays.
        /// </summary>
        public void SetWakeMode(Context context, Android.OS.WakeLockFlags mode) { }
        public void SetVolume(float left, float right) { Console.WriteLine(FormattableString.Invariant($"[media] volume {left},{right}")); }
        public void SetOnErrorListener(IOnErrorListener listener) { errorListener = listener; }
        // A live stream has no length to buffer toward, so no buffering updates are sent.
        public void SetOnBufferingUpdateListener(IOnBufferingUpdateListener listener) { }

        public Task SetDataSourceAsync(Context context, Android.Net.Uri uri)
        {
            // Android throws IllegalStateException for a player that is not idle; this stub throws
            // InvalidOperationException instead.
            if (source != null)
                throw new InvalidOperationException("MediaPlayer is not idle");
            if (!System.Uri.TryCreate(uri.ToString(), UriKind.Absolute, out _))
                throw new IOException("Bad data source: " + uri);
            source = uri.ToString();
            return Task.CompletedTask;
        }

        /// <summary>
        /// There is no state check here: with no data source the request fails through the error
        /// listener, instead of the IllegalStateException that Android throws.
        /// </summary>
        public void PrepareAsync()
        {
            string url = source;
            CancellationTokenSource cancel = reading = new CancellationTokenSource();
            Task.Run(async () =>
            {
                try
                {
                    HttpResponseMessage response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel.Token);
                    response.EnsureSuccessStatusCode();
                    body = await response.Content.ReadAsStreamAsync(cancel.Token);
                    Console.WriteLine("[media] prepared " + url);
                    Raise(() => Prepared?.Invoke(this, EventArgs.Empty));
                }
                catch (Exception ex) when (!cancel.IsCancellationRequested)
                {
                    Fail(ex);
                }
                catch (Exception) { }
            });
        }

        public void Start()
        {
            if (body == null || IsPlaying)
                return;
            IsPlaying = true;
            System.IO.Stream stream = body;
            CancellationTokenSource cancel = reading;
            Console.WriteLine("[media] playing " + source);
            Task.Run(async () =>
            {
                byte[] buffer = new byte[4096];
                var clock = System.Diagnostics.Stopwatch.StartNew();
                try
                {
                    int read;
                    while (IsPlaying && (read = await stream.ReadAsync(buffer, cancel.Token)) > 0)
                    {
                        if (bytesRead == 0)
                            Console.WriteLine("[media] receiving audio");
                        bytesRead += read;
                        CurrentPosition += (int)clock.ElapsedMilliseconds;
                        clock.Restart();
                    }
                    if (IsPlaying)
                    {
                        IsPlaying = false;
                        Console.WriteLine("[media] end of stream after " + bytesRead + " bytes");
                        Raise(() => Completion?.Invoke(this, EventArgs.Empty));
                    }
                }
                catch (Exception ex) when (!cancel.IsCancellationRequested)
                {
                    Fail(ex);
                }
                catch (Exception) { }
            });
        }

        public void Pause()
        {
            IsPlaying = false;
            Console.WriteLine("[media] paused after " + bytesRead + " bytes");
        }

        public void Stop()
        {
            IsPlaying = false;
            reading?.Cancel();
            if (source != null)
                Console.WriteLine("[media] stopped after " + bytesRead + " bytes");
        }

        public void Reset()
        {
            Stop();
            body?.Dispose();
            body = null;
            source = null;
            bytesRead = 0;
            CurrentPosition = 0;
        }

        public void Release()
        {
            Reset();
            Console.WriteLine("[media] released");
        }

        void Fail(Exception ex)
        {
            IsPlaying = false;
            Console.WriteLine("[media] error: " + ex.Message);
            // Here Io is passed as what, with extra 0, whereas Android reports such faults as
            // MediaError.Unknown with -1004 in extra; the listener's result is also ignored, while
            // Android calls the completion listener when it returns false.
            Raise(() => errorListener?.OnError(this, MediaError.Io, 0));
        }

        void Raise(Action action)
        {
            if (events != null)
                events.Post(_ => action(), null);
            else
                action();
        }
    }
}

namespace Android.Media.Session
{
    public enum PlaybackStateCode { None = 0, Stopped = 1, Paused = 2, Playing = 3, Error = 7 }
}

namespace Android.Support.V4.Media
{
    public class MediaMetadataCompat
    {
        public const string MetadataKeyArtist = "android.media.metadata.ARTIST";
        public const string MetadataKeyTitle = "android.media.metadata.TITLE";

        readonly Dictionary<string, string> values;
        MediaMetadataCompat(Dictionary<string, string> values) { this.values = values; }
        public string GetString(string key) => values.TryGetValue(key, out string value) ? value : null;

        public class Builder
        {
            readonly Dictionary<string, string> values = new Dictionary<string, string>();
            public Builder PutString(string key, string value) { values[key] = value; return this; }
            public MediaMetadataCompat Build() => new MediaMetadataCompat(new Dictionary<string, string>(values));
        }
    }
}

namespace Android.Support.V4.Media.Session
{
    using Android.App;
    using Android.Support.V4.Media;

    public class PlaybackStateCompat
    {
        public const long ActionStop = 1;
        public const long ActionPlay = 4;

        public int State { get; private set; }

        public class Builder
        {
            int state;
            public Builder SetActions(long actions) => this;
            public Builder SetState(int state, long position, float playbackSpeed, long updateTime) { this.state = state; return this; }
            public PlaybackStateCompat Build() => new PlaybackStateCompat { State = state };
        }
    }

    public class MediaSessionCompat
    {
        public MediaSessionCompat(Context context, string tag, ComponentName mediaButtonEventReceiver, PendingIntent mediaButtonIntent)
        {
            SessionToken = new Token(this);
            Controller = new MediaControllerCompat(context, SessionToken);
        }

        public Token SessionToken { get; }
        public MediaControllerCompat Controller { get; }
        public bool Active { get; set; }
        internal PlaybackStateCompat PlaybackState { get; private set; }
        internal MediaMetadataCompat Metadata { get; private set; }

        public void SetPlaybackState(PlaybackStateCompat state)
        {
            PlaybackState = state;
            Console.WriteLine("[android] session state " + (Android.Media.Session.PlaybackStateCode)state.State);
        }

        public void SetMetadata(MediaMetadataCompat metadata) { Metadata = metadata; }
        public void Release() { Active = false; Console.WriteLine("[android] media session released"); }

        public class Token
        {
            internal Token(MediaSessionCompat session) { Session = session; }
            internal MediaSessionCompat Session { get; }
        }
    }

    public class MediaControllerCompat
    {
        readonly MediaSessionCompat session;
        public MediaControllerCompat(Context context, MediaSessionCompat.Token token) { session = token.Session; }
        public PlaybackStateCompat PlaybackState => session.PlaybackState;
        public MediaMetadataCompat Metadata => session.Metadata;
    }
}
