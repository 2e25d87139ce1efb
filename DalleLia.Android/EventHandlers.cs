/*
 * Declares the three (sender, EventArgs) delegate types behind the streaming service's
 * MetaReloaded, StatusChanged and Buffering events.
 */
using System;

namespace DalleLia.Droid
{
    public class EventHandlers
    {
        public delegate void MetaReloadedEventHandler(object sender, EventArgs e);
        public delegate void StatusChangedEventHandler(object sender, EventArgs e);
        public delegate void BufferingEventHandler(object sender, EventArgs e);
    }
}
