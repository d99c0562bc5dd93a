/*
 * Names the field positions of a typhoon report for the DcReport base, and builds the broadcast
 * time from two of them.
 */
using System;

namespace QzDroid.L1sParser
{
    public class DcTyphoon : DcReport
    {
        public const uint IndexBaseTime = FlagFromDHM | FlagFuturePossible | 10;
        public const uint IndexBaseTimeType = 13;
        public const uint IndexHoursAfterBaseTime = 15;
        public const uint IndexTyphoonNo = 16;
        public const uint IndexScale = 17;
        public const uint IndexIntensity = 18;
        public const uint IndexLatitude = 19;
        /// <summary>
        /// Latitude and longitude start four positions apart, and nothing is named at 20 to 22 or
        /// 24 to 26.
        /// </summary>
        public const uint IndexLongitude = 23;
        public const uint IndexPressure = 27;
        public const uint IndexMaxWindSpeed = 28;
        public const uint IndexMaxInstantWindSpeed = 29;

        public DateTime BroadcastTime
        {
            get
            {
                // Adds the hour count coded at field 15 to the date read from the flagged field
                // 10. For example, a base time of 09:00 with code 6 gives 15:00.
                return Date(IndexBaseTime).AddHours(Code(IndexHoursAfterBaseTime));
            }
        }

        public DcTyphoon(L1sMessage message) : base(message)
        {
        }
    }
}
