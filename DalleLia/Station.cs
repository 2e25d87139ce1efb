/*
 * Plain data shapes made only of public get/set properties. The station list screen fills a list
 * of Station from the server's JSON reply and builds one tile per entry.
 */
namespace DalleLia
{
    public class User
    {
        public int id { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
    }
    public class StationEmail
    {
        public int id { get; set; }
        public string accessToken { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
    }
    public class Station
    {
        /// <summary>
        /// Set to 0 by the list screen just before the tapped station is saved as the favourite.
        /// </summary>
        public int id { get; set; }
        public string accessToken { get; set; }
        public string Name { get; set; }
        public string Logo { get; set; }
        public string LogoPosSize { get; set; }
        public string ShortDescription { get; set; }
        public string LongDescription { get; set; }
        public string Stream { get; set; }
        public string onAirInUse { get; set; }
        public string Website { get; set; }
        public string Email { get; set; }
        public string BackgroundColor { get; set; }
        /// <summary>
        /// Colour text for the tile background, read by ColorTypeConverter. The tile's TextColor is
        /// applied only when this is also non-empty.
        /// </summary>
        public string MainBackgroundColor { get; set; }
        public string MainBackgroundImg { get; set; }
        public string MainTextColor { get; set; }
        public string TextColor { get; set; }
        public string distance_in_km { get; set; }
        public string SplashImg { get; set; }
        public string SplashText { get; set; }
        /// <summary>
        /// Raw value from the reply. The list screen sets isNetworked to true whenever this is
        /// non-empty and to false otherwise.
        /// </summary>
        public string networked { get; set; }
        public bool isNetworked { get; set; }
        public int useSchedule { get; set; }
        /// <summary>
        /// Nullable, so a reply without this value leaves it null rather than 0.
        /// </summary>
        public int? StreamType { get; set; }
    }
    public class PlayingInfo
    {
        public string accessToken { get; set; }
        public string onAirShow { get; set; }
        public string onAirNowPlayingArtist { get; set; }
        public string onAirNowPlayingTitle { get; set; }
        public string onAirNowPlayingImage { get; set; }
        public string onAirShowImage { get; set; }
        public string MainBackgroundImg { get; set; }

    }
    public class StationButton
    {
        public string accessToken { get; set; }
        public string content { get; set; }
        public string url { get; set; }
        public string buttonurl { get; set; }
        public string AppText { get; set; }
    }



}
