/*
 * Field index table for reports of disaster category 2: occur time comes from day, hour and minute
 * in fields 13 to 15, and LatLng reads four fields each from 19 and 23.
 */
namespace QzDroid.L1sParser
{
    public class DcEarthquakeCenter : DcReport
    {
        public const uint IndexOccurTime = FlagFromDHM | 13;
        public const uint IndexDepth = 16;
        public const uint IndexMagnitude = 17;
        public const uint IndexEpicenter = 18;
        public const uint IndexLatitude = 19;
        public const uint IndexLongitude = 23;

        public static readonly uint[] IndexNotifications = {
            10, 11, 12
        };

        public DcEarthquakeCenter(L1sMessage message) : base(message)
        {
        }
    }
}
