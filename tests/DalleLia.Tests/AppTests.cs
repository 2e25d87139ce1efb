// Runs the app as the host program does, against the station server started by stubs/with-server.sh.
using System;
using System.IO;
using System.Linq;
using AndroidHost;
using DalleLia;
using Xamarin.Essentials;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalleLia.Tests
{
    public class AppTests
    {
        /// <summary>
        /// Comma-separated coordinate strings passed to the app through DALLELIA_LOCATION; the
        /// tests expect each one to make a different station the closest.
        /// </summary>
        const string NearFjord = "59.9,10.7", NearBergen = "60.4,5.3", NearNord = "63.4,10.4";
        /// <summary>
        /// Collects everything the app writes to stdout and stderr for the whole run and is never
        /// cleared, so per-start output is read from the offset in logStart.
        /// </summary>
        static readonly StringWriter log = new StringWriter();

        /// <summary>
        /// Runs once before any test and points XDG_DATA_HOME at a new empty temporary directory,
        /// so stored data starts empty for the run; all tests share it, so a saved station carries
        /// over between tests unless deleted.
        /// </summary>
        static AppTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);
            // One synchronized writer takes both Out and Error, so output from other threads is
            // kept in a single interleaved log without concurrent writes corrupting it.
            var both = TextWriter.Synchronized(log);
            Console.SetOut(both);
            Console.SetError(both);
        }

        /// <summary>
        /// Length of the log when the app was last started; set by Start and also by
        /// ClosestStationIsNullWhenLookupFails, which calls App without a Host.
        /// </summary>
        static int logStart;

        // What was printed since the last start of the app.
        static string Log => log.ToString().Substring(logStart);

        /// <summary>
        /// Sets the environment before constructing the Host so the app sees it at startup, then
        /// lets the host wait four units so startup lookups finish before the screen is read.
        /// </summary>
        static Host Start(string location, bool offline = false)
        {
            Environment.SetEnvironmentVariable("DALLELIA_LOCATION", location);
            // Passing null removes the variable, so offline mode from an earlier start does not
            // carry into this one.
            Environment.SetEnvironmentVariable("DALLELIA_OFFLINE", offline ? "1" : null);
            logStart = log.ToString().Length;
            var host = new Host();
            host.Start();
            host.Execute("wait 4");
            return host;
        }

        [Fact]
        public void StartUpOpensClosestStationAndSavesIt()
        {
            string screen = Start(NearFjord).Show();
            Assert.Contains("tabs: [Listen] | Message | Website | Events | Search", screen);
            // Single() checks that exactly one station is stored; after the second start it proves
            // the new station replaced the first rather than being added.
            Assert.Equal("fjord-fm", App.Database.GetItemsAsync().Result.Single().accessToken);

            screen = Start(NearNord).Show();
            // From this location the app opens the station list instead of the player tabs, yet
            // still saves the nearest station.
            Assert.Contains("page: lstStations", screen);
            Assert.Equal("nord-net", App.Database.GetItemsAsync().Result.Single().accessToken);
        }

        [Fact]
        public void StationListTileOpensAndSavesThatStation()
        {
            Host host = Start(NearNord);
            string screen = host.Show();
            Assert.Contains("tile: Fjord FM", screen);
            Assert.Contains("tile: Bergen Radio", screen);
            screen = host.Execute("tap Bergen Radio");
            Assert.Contains("tabs: [Live] | Message | Info | Website | Search", screen);
            Assert.Equal("bergen-radio", App.Database.GetItemsAsync().Result.Single().accessToken);
        }

        [Fact]
        public void OfflineStartOpensSavedStationElseShowsError()
        {
            // The online start saves a station, so the following offline start can fall back to it
            // once the error alert is dismissed.
            Start(NearBergen);
            Host host = Start(NearBergen, offline: true);
            Assert.Contains("alert: Error: Error with Internet, Please check [OK]", host.Show());
            string screen = host.Execute("answer OK");
            Assert.Contains("tabs: [Live] | Message | Info | Website | Search", screen);

            // With nothing saved, an offline start has no fallback and stays on the splash page
            // behind the error alert.
            App.Database.DeleteAllAsync().Wait();
            screen = Start(NearBergen, offline: true).Show();
            Assert.Contains("page: SplashScreen", screen);
            Assert.Contains("alert: Error: Error with Internet, Please check [OK]", screen);
        }

        [Fact]
        public void NowPlayingReadsEachStreamKind()
        {
            string fjord = Start(NearFjord).Show();
            Assert.Contains("labNowPlaying: Aurora - Runaway", fjord);
            Assert.Contains("labShow: Morning Show", fjord);
            Assert.Contains("NowPlayingImg: http://127.0.0.1:5180/art/runaway/100x100bb.jpg", fjord);

            string bergen = Start(NearBergen).Show();
            Assert.Contains("labNowPlaying: Sigrid - Strangers", bergen);
            Assert.Contains("imgBackground: http://127.0.0.1:5180/art/strangers/500x500bb.jpg", bergen);
            Assert.DoesNotContain("labShow", bergen);

            // This station is opened from the list, and the extra wait gives its now-playing data
            // time to arrive before the screen is read.
            Host host = Start(NearNord);
            host.Execute("tap Nord Network");
            host.Execute("wait 2");
            string nord = host.Show();
            // Line breaks in the screen are normalised to Environment.NewLine so the two-line
            // artist and title label matches on any platform.
            Assert.Contains("labNowPlaying: a-ha" + Environment.NewLine + "Take On Me", nord.Replace("\n", Environment.NewLine));
            Assert.Contains("imgBackground: http://127.0.0.1:5180/img/nord-night.png", nord);
        }

        // What the app printed while the host ran the command.
        static string Printed(Host host, string command)
        {
            // Taking the log length before the command and returning only the text after it keeps
            // assertions from matching output of earlier steps.
            int at = Log.Length;
            host.Execute(command);
            return Log.Substring(at);
        }

        [Fact]
        public void PlayReadsTheStreamFocusPausesAndStopEndsIt()
        {
            Host host = Start(NearFjord);
            host.Execute("tap play.png");
            host.Execute("wait 2");
            Assert.Contains("[media] receiving audio", Log);
            Assert.Contains("[android] foreground 936: Local Radio Player - Listening Live [STOP]", Log);
            Assert.Contains("BtnStop: stop.png", host.Show());
            Assert.Contains("[android] session state Playing", Log);

            // A transient focus loss pauses playback, and the regained focus resumes it and brings
            // back the foreground notification.
            string paused = Printed(host, "focus LossTransient");
            Assert.Contains("[media] paused", paused);
            Assert.Contains("[android] session state Paused", paused);
            Assert.Contains("[android] foreground stopped", Log);
            string resumed = Printed(host, "focus Gain");
            Assert.Contains("[media] playing", resumed);
            Assert.Contains("[android] foreground 936: Local Radio Player - Listening Live [STOP]", resumed);

            string screen = host.Execute("tap stop.png");
            Assert.Contains("[media] released", Log);
            Assert.Contains("BtnPlay: play.png", screen);
            Assert.DoesNotContain("BtnStop", screen);

            // Playback is started again so the stop button in the notification can be tested
            // separately from the on-screen stop.
            host.Execute("tap play.png");
            string stopped = Printed(host, "notification STOP");
            Assert.Contains("[media] stopped", stopped);
            Assert.Contains("[android] wifi lock released", stopped);
            Assert.Contains("[android] session state Stopped", stopped);
            // After a notification stop, focus Gain finds no focus request, which shows the stop
            // also gave up audio focus.
            Assert.Contains("nothing has requested audio focus", host.Execute("focus Gain"));
        }

        [Fact]
        public void MessageIsCheckedSentAndRemembersTheUser()
        {
            Host host = Start(NearFjord);
            host.Execute("tab Message");
            string screen = host.Execute("tap Send");
            // An empty email is marked with a red background and nothing is sent; the name is
            // checked only after the email is filled in.
            Assert.Contains("txtEmail (Email):  (background #FFFF0000)", screen);
            host.Execute("type Email kari@example.no");
            screen = host.Execute("tap Send");
            Assert.Contains("txtName (Name):  (background #FFFF0000)", screen);
            Assert.DoesNotContain("alert", screen);

            host.Execute("type Name Kari");
            host.Execute("type Message Play more Aurora");
            host.Execute("pick Who to Message? News Desk");
            screen = host.Execute("tap Send");
            Assert.Contains("alert: Message: Your Message Has Been Sent [OK]", screen);
            host.Execute("answer OK");
            Assert.Equal("Kari", App.Database.GetUserAsync().Result.Single().Name);

            // A fresh start fills the email field from the user saved by the successful send.
            host = Start(NearFjord);
            Assert.Contains("txtEmail (Email): kari@example.no", host.Execute("tab Message"));

            // A saved station that the server no longer knows: the send fails and the text stays.
            App.Database.DeleteAllAsync().Wait();
            // A saved token the server does not know makes the send fail; the start uses an empty
            // location, and its alert is dismissed before the Message tab is opened.
            App.Database.SaveItemAsync(new Station { accessToken = "closed-fm", Name = "Closed FM" }).Wait();
            host = Start("");
            host.Execute("answer OK");
            host.Execute("tab Message");
            host.Execute("type Message Are you there?");
            screen = host.Execute("tap Send");
            Assert.Contains("alert: Message: Error Sending Message [OK]", screen);
            Assert.Contains("txtMessage (Message): Are you there?", screen);
        }

        [Fact]
        public void InfoShowsContentAndOpensBatterySettings()
        {
            Host host = Start(NearBergen);
            string screen = host.Execute("tab Info");
            Assert.Contains("webview Infowebview: Bergen Radio", screen);
            Assert.Contains("webview Infowebview: https://bergenradio.example", host.Execute("tab Website"));

            host.Execute("tab Info");
            Assert.Contains("[launcher] open tel://12345678", Printed(host, "link tel://12345678"));
            // The app rewrites this web link into an app-scheme link before handing it to the
            // launcher.
            Assert.Contains("[launcher] open fb://facewebmodal/f?https://www.facebook.com/kystradio",
                Printed(host, "link https://www.facebook.com/kystradio"));

            screen = host.Execute("tap Check Battery Optimisation");
            Assert.Contains("alert: Improve App Performance", screen);
            host.Execute("answer OK");
            Assert.Contains("[android] start activity: android.settings.IGNORE_BATTERY_OPTIMIZATION_SETTINGS", Log);
        }

        [Fact]
        public void RatePromptComesAfterCountedPlays()
        {
            // With the counter at 8 and no delay, one play and stop cycle shows no prompt and a
            // second one does; answering Later sets the delay to 10.
            Preferences.Set("RateCounter", 8);
            Preferences.Set("RateCounterDelay", 0);
            Host host = Start(NearFjord);
            host.Execute("tap play.png");
            Assert.DoesNotContain("Rate SelroFen", host.Execute("tap stop.png"));
            host.Execute("tap play.png");
            host.Execute("tap stop.png");
            Assert.Contains("alert: Rate SelroFen: Would you like to rate SelroFen? [Rate Now] [Later]", host.Show());
            host.Execute("answer Later");
            Assert.Equal(10, Preferences.Get("RateCounterDelay", 0));

            // With the delay now 10, a counter of 19 makes the next play and stop cycle prompt
            // again, and Rate Now opens the store page.
            Preferences.Set("RateCounter", 19);
            host.Execute("tap play.png");
            host.Execute("tap stop.png");
            host.Execute("answer Rate Now");
            Assert.Contains("[android] start activity: android.intent.action.VIEW market://details?id=com.MibeVo.dallelia", Log);
        }

        [Fact]
        public void ShareItemSharesTheStation()
        {
            Host host = Start(NearFjord);
            Assert.Contains("toolbar: Share", host.Show());
            Assert.Contains("[share] Listen to Fjord FM on SelroFen: https://selrofen.example", Printed(host, "tap Share"));
        }

        [Fact]
        public void ClosestStationIsNullWhenLookupFails()
        {
            // This test calls App directly, without Start, so it marks the log offset itself.
            logStart = log.ToString().Length;
            Environment.SetEnvironmentVariable("DALLELIA_OFFLINE", "1");
            Environment.SetEnvironmentVariable("DALLELIA_LOCATION", NearFjord);
            Assert.Null(App.GetClosestStation().Result);

            // Online but with no location, the server answers BadRequest and the lookup gives null
            // instead of throwing.
            Environment.SetEnvironmentVariable("DALLELIA_OFFLINE", null);
            Environment.SetEnvironmentVariable("DALLELIA_LOCATION", null);
            Assert.Null(App.GetClosestStation().Result);
            Assert.Contains("status code BadRequest", Log);

            // A token lookup returns null for an unknown token and the matching station for a
            // known one.
            Assert.Null(App.GetClosestStation("no-such-station").Result);
            Assert.Equal("Bergen Radio", App.GetClosestStation("bergen-radio").Result.Name);
        }

        [Fact]
        public void ReplaceLastOccurrenceChangesOnlyTheLast()
        {
            // Only the final occurrence is replaced, so the earlier path segment stays; a URL
            // without the search text comes back unchanged.
            Assert.Equal("http://a/stream/stats", NowPlayingPage.ReplaceLastOccurrence("http://a/stream/stream", "stream", "stats"));
            Assert.Equal("http://a/live", NowPlayingPage.ReplaceLastOccurrence("http://a/live", "stream", "stats"));
        }
    }
}
