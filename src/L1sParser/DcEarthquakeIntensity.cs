using System.Collections.Generic;

namespace QzDroid.L1sParser
{
    public class DcEarthquakeIntensity : DcReport
    {
        public const uint IndexOccurTime = FlagFromDHM | 10;

        public static readonly uint[] IndexIntensities;
        public static readonly uint[] IndexAreas;

        static DcEarthquakeIntensity()
        {
            var list1 = new List<uint>();
            var list2 = new List<uint>();
            for (uint i = 13; i < 45; i += 2 )
            {
                list1.Add(i);
                list2.Add(i + 1);
            }
            IndexIntensities = list1.ToArray();
            IndexAreas = list2.ToArray();

        }

        public DcEarthquakeIntensity(L1sMessage message) : base(message)
        {
        }
    }
}
