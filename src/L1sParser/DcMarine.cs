using System.Collections.Generic;
namespace QzDroid.L1sParser
{
    public class DcMarine : DcReport
    {
        public static readonly uint[] IndexWarningCodes;
        public static readonly uint[] IndexRegions;
        static DcMarine()
        {
            var list1 = new List<uint>();
            var list2 = new List<uint>();
            for (uint i = 0; i < 8; i++)
            {
                list1.Add( 10 + i * 2);
                list2.Add(11 + i * 2);
            }
            IndexWarningCodes = list1.ToArray();
            IndexRegions = list2.ToArray();
        }

        public DcMarine(L1sMessage message) : base(message)
        {
        }
    }
}
