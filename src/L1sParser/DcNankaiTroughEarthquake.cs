/*
 * Field index table for reports of disaster category 4: information code at field 10, 18 text
 * fields at 11 to 28, then page number at 29 and page total at 30.
 */
using System.Collections.Generic;

namespace QzDroid.L1sParser
{
    public class DcNankaiTroughEarthquake : DcReport
    {
        public static readonly uint[] IndexTextInfo;

        public const uint IndexInformationCode = 10;
        public const uint IndexPageNo = 29;
        public const uint IndexTotalPageNum = 30;

        static DcNankaiTroughEarthquake()
        {
            var list = new List<uint>();
            for (uint i = 0; i < 18; i++)
            {
                list.Add(i + 11);
            }
            IndexTextInfo = list.ToArray();
        }

        public DcNankaiTroughEarthquake(L1sMessage message) : base(message)
        {
        }
    }
}
