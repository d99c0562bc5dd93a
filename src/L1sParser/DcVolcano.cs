/*
 * Names the volcano report fields for the DcReport base: a flagged time at 10, then code, name and
 * five places from 15 to 19.
 */
namespace QzDroid.L1sParser
{
    public class DcVolcano : DcReport
    {
        public const uint IndexOccurTime = FlagFromDHM | 10;
        public const uint IndexWarningCode = 13;
        public const uint IndexVolcanoName = 14;

        public static readonly uint[] IndexPlaces = {
            15, 16, 17, 18, 19
        };

        public DcVolcano(L1sMessage message) : base(message)
        {
        }
    }
}
