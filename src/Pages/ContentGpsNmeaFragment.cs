using System;

namespace QzDroid.Pages
{
    /// <summary>
    /// Shows the newest NMEA sentences from the phone's GPS
    /// </summary>
    public class ContentGpsNmeaFragment : ContentNmeaFragment
    {
        protected override void AddNmeaHandler(EventHandler<string> handler)
        {
            MainActivity.Instance.GpsLocation.OnNmeaReceived += handler;
        }

        protected override void RemoveNmeaHandler(EventHandler<string> handler)
        {
            MainActivity.Instance.GpsLocation.OnNmeaReceived -= handler;
        }
    }
}
