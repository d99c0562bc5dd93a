/*
 * Copies the header fields and payload of one received UBX frame into a plain object, stamped with
 * the local receive time. The payload words are byte-reversed into L1sMessage. GnssName maps
 * GnssID to a constellation label, with "---" for unknown values.
 */
using System;

namespace QzDroid.L1sParser
{
    public class BroadcastNavigationDataSubframe
    {
        #region プロパティ

        public DateTime ReceiveTime;

        public byte Class;
        public byte ID;
        public byte GnssID;
        public byte SatelliteID;
        public byte FreqID;

        public int Length;
        public byte[] L1sMessage;

        #endregion

        #region プロパティ(計算値)

        /// <summary>
        /// 測位衛星の名称
        /// </summary>
        public string? GnssName
        {
            get
            {
                return GnssID switch
                {
                    0 => "GPS",
                    1 => "SBAS",
                    2 => "Galileo",
                    3 => "BeiDou",
                    4 => "IMES",
                    5 => "QZSS",
                    6 => "GLONASS",
                    _ => "---",
                };
            }
        }

        #endregion

        public BroadcastNavigationDataSubframe(byte[] RawData)
        {
            ReceiveTime = DateTime.Now;

            Class = RawData[2];
            ID = RawData[3];
            GnssID = RawData[6];
            SatelliteID = RawData[7];
            FreqID = RawData[9];
            // The byte at offset 10 counts 4-byte words, so a value of 2 gives a Length of 8.
            Length = RawData[10] * 4;

            L1sMessage = new byte[Length];

            // Each 4-byte word starting at offset 14 is byte-reversed. For i = 0, the output is
            // RawData[17], [16], [15], [14]. Lengths are not checked, so a short array throws
            // IndexOutOfRangeException.
            for(int i = 0; i < Length; i += 4)
            {
                L1sMessage[i] = RawData[14 + i + 3];
                L1sMessage[i + 1] = RawData[14 + i + 2];
                L1sMessage[i + 2] = RawData[14 + i + 1];
                L1sMessage[i + 3] = RawData[14 + i];
            }
        }
    }
}
