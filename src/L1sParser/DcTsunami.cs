/*
 * Names the positions of tsunami fields in a parsed message. The DcReport base reads a field from
 * one of these indices. The warning code is at 13 and notifications at 10 to 12. Five repeated
 * blocks of five positions follow from 14.
 */
namespace QzDroid.L1sParser
{
    public class DcTsunami : DcReport
    {
        public const uint IndexWarningCode = 13;

        public static readonly uint[] IndexNotifications = {
            10, 11, 12
        };
        public static readonly uint[] IndexArrivalTimes;
        public static readonly uint[] IndexHeights;
        public static readonly uint[] IndexRegions;
        static DcTsunami()
        {
            IndexArrivalTimes = new uint[5];
            IndexHeights = new uint[5];
            IndexRegions = new uint[5];
            // Block i starts at 14 + 5i, so i = 2 gives arrival time 24, height 27 and region 28.
            for (uint i = 0; i < 5; i++)
            {
                // Both flags are ORed into the arrival-time index, so they go with the position
                // wherever the index is passed.
                IndexArrivalTimes[i] = (14 + i * 5) | FlagFromDHM | FlagFuturePossible;
                IndexHeights[i] = (17 + i * 5);
                IndexRegions[i] = (18 + i * 5);
            }
        }

        public DcTsunami(L1sMessage message) : base(message)
        {
        }
    }
}
