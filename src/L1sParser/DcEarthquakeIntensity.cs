/*
 * Lists the field indexes for reports of disaster category 3: occur time comes from day, hour and
 * minute in fields 10 to 12, and the static constructor builds 16 intensity and area index pairs.
 */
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
            var intensities = new List<uint>();
            var areas = new List<uint>();
            // i runs 13, 15, …, 43, giving 16 pairs: intensity 13 with area 14, up to intensity 43
            // with area 44.
            for (uint i = 13; i < 45; i += 2 )
            {
                intensities.Add(i);
                areas.Add(i + 1);
            }
            IndexIntensities = intensities.ToArray();
            IndexAreas = areas.ToArray();

        }

        public DcEarthquakeIntensity(L1sMessage message) : base(message)
        {
        }
    }
}
