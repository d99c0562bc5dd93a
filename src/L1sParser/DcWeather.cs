/*
 * Names the weather report fields: status at 10, then six disaster and place pairs, with pair k at
 * 11 + 2k and 12 + 2k.
 */
namespace QzDroid.L1sParser
{
    public class DcWeather : DcReport
    {
        public const uint IndexWarningStatus = 10;
        public static readonly uint[] IndexWarningDisasters = {
            11, 13, 15, 17, 19, 21
        };
        public static readonly uint[] IndexWarningPlaces = {
            12, 14, 16, 18, 20, 22
        };

        public DcWeather(L1sMessage message) : base(message)
        {
        }
    }
}
