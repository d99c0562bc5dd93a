/*
 * Wraps an L1sMessage as a disaster report that reads fields by index. Each index constant keeps
 * the field number in its low 16 bits and, in the high bits, flags telling Date how to assemble a
 * timestamp. CreateInstance picks the subclass from the disaster category field. The constructor
 * stamps the receive time and then derives AnnounceTime from month, day, hour and minute fields.
 * Day-hour-minute dates read later are resolved relative to AnnounceTime, and subclasses mostly
 * just add their own index tables.
 */
using System;

namespace QzDroid.L1sParser
{
    public class DcReport
    {
        /// <summary>
        /// Value, Code and Date mask with this, so a constant carrying flags can be passed straight
        /// in and still reads its base field.
        /// </summary>
        public const uint FlagIndexMask = 0xFFFF;
        public const uint FlagFlagMask = 0xFFFF0000;
        /// <summary>
        /// Date then reads four consecutive fields (month, day, hour, minute) from the masked index
        /// and picks the year by distance from UpdatedTimeUTC.
        /// </summary>
        public const uint FlagFromMDHM = 0x00010000;
        /// <summary>
        /// Date then reads day, hour and minute from three consecutive fields and takes month and
        /// year from AnnounceTime.
        /// </summary>
        public const uint FlagFromDHM = 0x00020000;
        /// <summary>
        /// Only checked together with FlagFromDHM; it allows the guessed date to fall in the month
        /// after AnnounceTime.
        /// </summary>
        public const uint FlagFuturePossible = 0x00040000;

        public const uint IndexPreamble = 0;
        public const uint IndexMessageType = 1;
        public const uint IndexReportClass = 2;
        public const uint IndexDisasterCategory = 3;

        /// <summary>
        /// Fields 4 to 7 hold month, day, hour and minute of the announcement.
        /// </summary>
        public const uint IndexAnnounceTime = FlagFromMDHM | 4;

        public const uint IndexInformationType = 8;

        /// <summary>
        /// Set once by the constructor; every day-hour-minute date guess measures distance from it.
        /// </summary>
        public DateTime AnnounceTime;

        /// <summary>
        /// Category values without a case, such as 7 or 13, give null, so callers must check the
        /// result. The chosen constructor parses AnnounceTime at once, so a non-numeric time field
        /// throws here.
        /// </summary>
        public static DcReport CreateInstance(L1sMessage msg)
        {
            ulong kind = msg.GetFieldValue((int)IndexDisasterCategory);
            switch (kind)
            {
                case 1: return new DcEarthquakeWarning(msg);
                case 2: return new DcEarthquakeCenter(msg);
                case 3: return new DcEarthquakeIntensity(msg);
                case 4: return new DcNankaiTroughEarthquake(msg);
                case 5: return new DcTsunami(msg);
                case 6: return new DcNorthwestPacificTsunami(msg);
                case 8: return new DcVolcano(msg);
                case 9: return new DcAshFall(msg);
                case 10: return new DcWeather(msg);
                case 11: return new DcFlood(msg);
                case 12: return new DcTyphoon(msg);
                case 14: return new DcMarine(msg);
            }

            return null;
        }

        public L1sMessage message { get; private set; }

        /// <summary>
        /// The constructor replaces the MinValue default with the receive time before parsing
        /// AnnounceTime, whose year guess depends on it.
        /// </summary>
        public DateTime UpdatedTimeUTC { get; set; } = DateTime.MinValue;

        public string Value(uint index)
        {
            return message.GetFieldString((int)(FlagIndexMask & index));
        }

        public int Code(uint index)
        {
            // The unsigned field value is narrowed to int.
            return (int)message.GetFieldValue((int)(FlagIndexMask & index));
        }

        /// <summary>
        /// Example: FlagFromDHM | 10 is 0x2000A, which masks to field 10, so day, hour and minute
        /// come from fields 10, 11 and 12. MDHM is tested first, so a constant carrying both flags
        /// uses the four-field form. One with neither flag throws ArgumentException.
        /// </summary>
        public DateTime Date(uint index)
        {
            uint ind = index & FlagIndexMask;
            if ((index & FlagFromMDHM) > 0)
            {
                return GuessDate(ind, ind + 1, ind + 2, ind + 3);
            }

            if ((index & FlagFromDHM) > 0)
            {
                bool isFuturePossible = (index & FlagFuturePossible) != 0;
                return GuessDate(ind, ind + 1, ind + 2, isFuturePossible);
            }

            throw new ArgumentException();
        }

        /// <summary>
        /// index is the orientation field, followed by degrees, minutes and seconds. Orientation 0
        /// keeps the value positive and any other value negates it. Example: 0, 35, 30, 36 gives 35
        /// + 0.5 + 0.01 = 35.51.
        /// </summary>
        public double LatLng(uint index)
        {
            int orientation = Code(index);
            double deg = Code(index + 1);
            double min = Code(index + 2);
            double sec = Code(index + 3);
            return (deg + (min / 60d) + (sec / 3600d)) * (orientation == 0 ? 1 : -1);
        }

        public bool IsCancelReport
        {
            get
            {
                // True when the information-type field holds 2.
                return Code(IndexInformationType) == 2;
            }
        }

        public DcReport(L1sMessage message)
        {
            // The order matters: the month-day-hour-minute guess reads the message and
            // UpdatedTimeUTC's year, so both are set before AnnounceTime is parsed.
            this.UpdatedTimeUTC = DateTime.UtcNow;
            this.message = message;
            this.AnnounceTime = Date(IndexAnnounceTime);
        }

        DateTime GuessDate(uint dayIndex, uint hourIndex, uint minIndex, bool isFuturePossible = false)
        {
            int day = int.Parse(Value(dayIndex));
            int hour = int.Parse(Value(hourIndex));
            int min = int.Parse(Value(minIndex));

            // Starting from day 1 and adding day - 1 days lets a day past the month's end roll
            // into the next month instead of throwing.
            DateTime month = new DateTime(AnnounceTime.Year, AnnounceTime.Month,
                1, hour, min, 0, DateTimeKind.Utc);
            DateTime target = month.AddDays(day - 1);
            DateTime target1 = month.AddMonths(-1).AddDays(day - 1);
            var diff1 = (target1 - AnnounceTime).Ticks;
            var diff2 = (target - AnnounceTime).Ticks;

            // A candidate in this month that has already passed wins, otherwise last month's if it
            // has passed. When both lie ahead, the nearer wins, with ties going to this month.
            // Example: announced 5 March 10:00 with day 28 yields 28 March (ahead) and 28 February
            // (passed), so 28 February.
            if (isFuturePossible == false)
            {
                if (diff2 < 0)
                {
                    return target;
                }
                if (diff1 < 0)
                {
                    return target1;
                }

                if (diff1 >= diff2)
                {
                    return target;
                }
                else
                {
                    return target1;
                }
            }
            else
            {
                // Previous, current and next month candidates are compared by absolute distance,
                // and any tie for the smallest goes to next month. Example: announced 30 March
                // 23:00 with day 1 at 02:00 picks 1 April.
                DateTime target2 = month.AddMonths(1).AddDays(day - 1);

                var diff3 = Math.Abs((target2 - AnnounceTime).Ticks);
                diff1 = Math.Abs(diff1);
                diff2 = Math.Abs(diff2);

                if (diff1 < diff2 && diff1 < diff3)
                {
                    return target1;
                }
                else if (diff2 < diff1 && diff2 < diff3)
                {
                    return target;
                }
                else
                {
                    return target2;
                }
            }
        }


        /// <summary>
        /// Picks the given month and day in UpdatedTimeUTC's year or the year before, whichever is
        /// closer to UpdatedTimeUTC, with ties going to the earlier year. Example: received 2
        /// January at 01:00 for a 31 December 23:00 announcement, the previous year's date is two
        /// hours away and wins.
        /// </summary>
        DateTime GuessDate(uint monIndex, uint dayIndex, uint hourIndex, uint minIndex)
        {
            int mon = int.Parse(Value(monIndex));
            int day = int.Parse(Value(dayIndex));
            int hour = int.Parse(Value(hourIndex));
            int min = int.Parse(Value(minIndex));
            var updatedTime = this.UpdatedTimeUTC;
            var refYear = updatedTime.Year;
            // The previous-year candidate adds days, so 29 February rolls to 1 March in a non-leap
            // year. The current-year candidate uses the full constructor, which requires a valid
            // day.
            var target1 = new DateTime(refYear - 1, mon, 1, hour, min, 0, DateTimeKind.Utc).AddDays(day - 1);
            var target = new DateTime(refYear, mon, day, hour, min, 0, DateTimeKind.Utc);

            var diff1 = Math.Abs((updatedTime - target1).Ticks);
            var diff = Math.Abs((updatedTime - target).Ticks);
            if (diff >= diff1)
            {
                return target1;
            }
            else
            {
                return target;
            }
        }

        /// <summary>
        /// Compares Code values over the inclusive range start..end. It returns true at the first
        /// mismatch, and false when all match or start exceeds end.
        /// </summary>
        public bool IsDifferentWith(DcReport report, uint start, uint end)
        {
            for (uint index = start; index <= end; index++)
            {
                if (report.Code(index) != Code(index))
                {
                    return true;
                }
            }
            return false;
        }

    }
}
