/*
 * Parses reports of disaster category 1, whose constructor also collects the descriptions of
 * flagged area fields into Areas, after the base constructor has set the message.
 */
using System.Collections.Generic;
namespace QzDroid.L1sParser
{
    public class DcEarthquakeWarning : DcReport
    {
        public const uint IndexOccurTime = FlagFromDHM | 13;
        public const uint IndexDepth = 16;
        public const uint IndexMagnitude = 17;
        public const uint IndexEpicenter = 18;
        public const uint IndexIntensityLower = 19;
        public const uint IndexIntensityUpper = 20;

        public static readonly uint[] IndexNotifications = {
            10, 11, 12
        };

        public string[] Areas { get; private set; }

        public DcEarthquakeWarning(L1sMessage message) : base(message)
        {
            var list = new List<string>();
            // Scans fields 21 to 100, 80 in all, and keeps the description of each field whose
            // code is 1, in field order, so Areas is empty when none is set.
            for (uint index = 21; index < 101; index ++)
            {
                if (Code(index) == 1)
                {
                    list.Add(message.GetFieldDescription2((int)index));
                }
            }
            Areas = list.ToArray();
        }

    }
}
