using System;

namespace QzDroid.MessageParser
{
    /// <summary>
    /// Values of one NMEA sentence; null where the sentence does not carry the value.
    /// Only string, double?, int? and DateTime? properties: they are copied into Intent extras.
    /// </summary>
    public class NmeaData
    {
        public string TalkerID { get; set; }
        public string MessageID { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public double? Altitude { get; set; }
        public double? GeoidHeight { get; set; }
        public int? Quality { get; set; }
        public int? NumberOfSatellite { get; set; }
        public int? NumberOfSatelliteMax12 { get; set; }
        public double? Pdop { get; set; }
        public double? Hdop { get; set; }
        public double? Vdop { get; set; }
        public DateTime? CurrentDateTime { get; set; }
        public double? CourseOverGround { get; set; }
    }
}
