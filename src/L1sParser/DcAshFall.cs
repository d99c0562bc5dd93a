/*
 * Field index table for reports of disaster category 9: occur time comes from day, hour and minute
 * in fields 10 to 12, followed by four groups of hours-later, code and place fields spanning 15 to
 * 26.
 */
namespace QzDroid.L1sParser
{
    public class DcAshFall : DcReport
    {
        public const uint IndexOccurTime = FlagFromDHM | 10;
        public const uint IndexWarningType = 13;
        public const uint IndexVolcanoName = 14;

        public static readonly uint[] IndexWarningHourLaters = {
            15, 18, 21, 24
        };

        public static readonly uint[] IndexWarningCodes = {
            16, 19, 22, 25
        };

        public static readonly uint[] IndexWarningPlaces = {
            17, 20, 23, 26
        };

        public DcAshFall(L1sMessage message) : base(message)
        {
        }
    }
}
