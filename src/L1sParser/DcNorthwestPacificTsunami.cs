/*
 * Field index table for reports of disaster category 6, built as five groups of five fields, the
 * first starting at 11.
 */
namespace QzDroid.L1sParser
{
    public class DcNorthwestPacificTsunami : DcReport
    {
        public const uint IndexPotential = 10;

        public static readonly uint[] IndexArrivalTimes;
        public static readonly uint[] IndexHeights;
        public static readonly uint[] IndexRegions;
        static DcNorthwestPacificTsunami()
        {
            IndexArrivalTimes = new uint[5];
            IndexHeights = new uint[5];
            IndexRegions = new uint[5];
            for (uint i = 0; i < 5; i++)
            {
                // Group i starts at 11 + 5i: day, hour and minute sit there, with height three
                // fields later and region four later. For i = 4 that gives 31, 34 and 35. The
                // future flag lets Date pick the month after the announcement.
                IndexArrivalTimes[i] = (11 + i * 5)  | FlagFromDHM | FlagFuturePossible;
                IndexHeights[i] = (14 + i * 5);
                IndexRegions[i] = (15 + i * 5);
            }
        }

        public DcNorthwestPacificTsunami(L1sMessage message) : base(message)
        {
        }
    }
}
