/*
 * Wraps one NMEA sentence as delivered by QzMessageParser: the constructor decodes the bytes as
 * ASCII and parses the fields into an NmeaData. Parse splits the text between '$' and '*' by
 * commas, takes the talker and message ids from the first field, and fills only the values carried
 * by GGA, RMC, GSA, GNS, VTG or ZDA; any other id yields only the two ids. Missing or unparsable
 * fields become null instead of throwing.
 */
using System;
using System.Globalization;
using System.Text;

namespace QzDroid.MessageParser
{
    public class QzNmeaMessage : QzMessage
    {
        /// <summary>
        /// The sentence text ("$...*hh") without CR LF
        /// </summary>
        public string NmeaString { get; private set; }

        public NmeaData Values { get; private set; }

        public QzNmeaMessage(byte[] RawData) : base(RawData)
        {
            NmeaString = Encoding.ASCII.GetString(RawData);
            Values = Parse(NmeaString);
        }

        /// <summary>
        /// Numbers with no case return "Unknown (n)".
        /// </summary>
        public static string ToQualityString(int quality)
        {
            switch ((Quality)quality)
            {
                case Quality.NoFix: return "No Fix";
                case Quality.Autonomous: return "Autonomous";
                case Quality.Differential: return "DGPS";
                case Quality.Pps: return "PPS";
                case Quality.RtkFixed: return "RTK Fixed";
                case Quality.RtkFloat: return "RTK Float";
                case Quality.Estimated: return "Dead Reckoning";
                case Quality.Manual: return "Manual Input";
                case Quality.Simulation: return "Simulation";
                default: return "Unknown (" + quality.ToString(CultureInfo.InvariantCulture) + ")";
            }
        }

        // GNS mode indicators from the best to the worst, and the GGA quality of each
        const string GnsModes = "RFDPAEMSN";
        /// <summary>
        /// Same order as GnsModes, index for index: 'R' at 0 maps to RtkFixed, 'N' at 8 to NoFix.
        /// </summary>
        static readonly Quality[] GnsModeQualities =
        {
            Quality.RtkFixed, Quality.RtkFloat, Quality.Differential, Quality.Pps, Quality.Autonomous,
            Quality.Estimated, Quality.Manual, Quality.Simulation, Quality.NoFix,
        };

        static NmeaData Parse(string sentence)
        {
            // Without '*' the whole text after '$' is split.
            int star = sentence.LastIndexOf('*');
            string[] f = sentence.Substring(1, (star < 0 ? sentence.Length : star) - 1).Split(',');
            string address = f[0];
            var data = new NmeaData()
            {
                TalkerID = address.Substring(0, Math.Min(2, address.Length)),
                MessageID = address.Length > 2 ? address.Substring(2) : "",
            };
            // Fields past the end read as empty, so short sentences parse to nulls.
            string F(int i) => i < f.Length ? f[i] : "";

            // GGA and GNS: quality, then the position of a valid fix (the geoid height field differs), HDOP
            void SetFix(int? quality, int geoidField)
            {
                // A null or zero quality leaves position, altitude and geoid height null; HDOP is
                // read either way.
                data.Quality = quality;
                if (quality > 0)
                {
                    data.Latitude = ToDegree(F(2), F(3), "N", "S");
                    data.Longitude = ToDegree(F(4), F(5), "E", "W");
                    data.Altitude = ToDouble(F(9));
                    data.GeoidHeight = ToDouble(F(geoidField));
                }
                data.Hdop = ToDouble(F(8));
            }

            switch (data.MessageID)
            {
                case "GGA":
                    // GGA: field 6 quality, 7 satellite count, 11 geoid separation.
                    SetFix(ToInt(F(6)), 11);
                    data.NumberOfSatelliteMax12 = ToInt(F(7));
                    break;
                case "RMC":
                    // Status 'A' marks a valid position; otherwise the position stays null but
                    // time and course are still read.
                    if (F(2) == "A")
                    {
                        data.Latitude = ToDegree(F(3), F(4), "N", "S");
                        data.Longitude = ToDegree(F(5), F(6), "E", "W");
                    }
                    // The two-digit year is resolved by the invariant calendar's two-digit year
                    // rule.
                    data.CurrentDateTime = ToDateTime(F(9), "ddMMyy", F(1));
                    data.CourseOverGround = ToDouble(F(8));
                    break;
                case "GSA":
                    // GSA: the three DOP values follow the 12 satellite id fields.
                    data.Pdop = ToDouble(F(15));
                    data.Hdop = ToDouble(F(16));
                    data.Vdop = ToDouble(F(17));
                    break;
                case "GNS":
                    // One mode letter per constellation; the best wins, e.g. "NA" gives 'A' at
                    // index 4, Autonomous. No known letter leaves the quality null.
                    int best = -1;
                    foreach (char c in F(6))
                    {
                        int i = GnsModes.IndexOf(c);
                        if (i >= 0 && (best < 0 || i < best)) best = i;
                    }
                    // GNS holds the geoid separation at field 10, one before GGA's 11.
                    SetFix(best < 0 ? null : (int)GnsModeQualities[best], 10);
                    data.NumberOfSatellite = ToInt(F(7));
                    break;
                case "VTG":
                    // Field 1 is the true course.
                    data.CourseOverGround = ToDouble(F(1));
                    break;
                case "ZDA":
                    // ZDA: 1 time, 2 day, 3 month, 4 four-digit year.
                    if (F(2) != "" && F(3) != "" && F(4) != "")
                        data.CurrentDateTime = ToDateTime(F(2) + F(3) + F(4), "ddMMyyyy", F(1));
                    break;
            }
            return data;
        }

        static double? ToDouble(string s)
        {
            // Invariant culture: '.' is the decimal point whatever the phone's locale.
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
        }

        static int? ToInt(string s)
        {
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;
        }

        // "ddmm.mmmm" / "dddmm.mmmm" and its hemisphere to signed degrees
        static double? ToDegree(string value, string hemisphere, string positive, string negative)
        {
            // E.g. "3539.1234" with "N": floor(35.391234) = 35 degrees, plus 39.1234 / 60 ≈
            // 0.65206, giving 35.65206; "S" gives -35.65206. Any other hemisphere returns null.
            var v = ToDouble(value);
            if (v == null || (hemisphere != positive && hemisphere != negative))
                return null;
            double degree = Math.Floor(v.Value / 100);
            degree += (v.Value - degree * 100) / 60;
            return hemisphere == negative ? -degree : degree;
        }

        // date in dateFormat and time "hhmmss[.ss]" to a UTC DateTime
        static DateTime? ToDateTime(string date, string dateFormat, string time)
        {
            if (date == "" || time == "")
                return null;
            // The second format accepts fractional seconds such as "123519.50".
            var formats = new[] { dateFormat + "HHmmss", dateFormat + "HHmmss.FFFFFFF" };
            // Both styles keep the result in UTC with Kind Utc.
            if (DateTime.TryParseExact(date + time, formats, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dt))
                return dt;
            return null;
        }
    }
}
