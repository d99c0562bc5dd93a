/*
 * Field index table for reports of disaster category 11: three level and place pairs at fields
 * 10/11, 12/13 and 14/15.
 */
namespace QzDroid.L1sParser
{
    public class DcFlood : DcReport
    {
        public static readonly uint[] IndexWarningLevels = {
            10, 12, 14
        };
        public static readonly uint[] IndexWarningPlaces = {
            11, 13, 15
        };

        public DcFlood(L1sMessage message) : base(message)
        {
        }
    }
}
