/*
 * Field index table for reports of disaster category 14, built in a static constructor as eight
 * code and region pairs.
 */
using System.Collections.Generic;
namespace QzDroid.L1sParser
{
    public class DcMarine : DcReport
    {
        public static readonly uint[] IndexWarningCodes;
        public static readonly uint[] IndexRegions;
        static DcMarine()
        {
            var warningCodes = new List<uint>();
            var regions = new List<uint>();
            for (uint i = 0; i < 8; i++)
            {
                // For i from 0 to 7, codes land on 10, 12, …, 24 and regions on 11, 13, …, 25.
                warningCodes.Add( 10 + i * 2);
                regions.Add(11 + i * 2);
            }
            IndexWarningCodes = warningCodes.ToArray();
            IndexRegions = regions.ToArray();
        }

        public DcMarine(L1sMessage message) : base(message)
        {
        }
    }
}
