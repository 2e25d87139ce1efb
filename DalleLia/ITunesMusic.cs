using System.Collections.Generic;

namespace DalleLia
{
    /// <summary>
    /// The iTunes search answer; NowPlayingPage takes the first artwork from it.
    /// </summary>
    public class ITunesMusic
    {
        public List<Result> results { get; set; }
    }

    public class Result
    {
        public string artworkUrl100 { get; set; }
    }
}
