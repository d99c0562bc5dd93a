/*
 * Feeds QzMessageParser one byte at a time with NMEA sentences and UBX frames built here, then
 * checks what reaches OnMessageReceived. Mixed streams split into separate messages. Broken, cut,
 * mis-summed or overlong input is dropped, and the parser resynchronises after a false length.
 * Each NMEA sentence type fills only its own fields of NmeaData.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using QzDroid.MessageParser;
using Xunit;

namespace QzDroid.Tests
{
    public class MessageParserTests
    {
        static string Nmea(string body, int ckXor = 0)
        {
            int sum = 0;
            // XOR of every character between '$' and '*'. ckXor flips bits of the result so a
            // sentence can carry a wrong checksum on purpose.
            foreach (char c in body) sum ^= c;
            return $"${body}*{sum ^ ckXor:X2}\r\n";
        }

        static byte[] Ubx(byte cls, byte id, byte[] payload, int? length = null)
        {
            var frame = new List<byte> { 0xb5, 0x62, cls, id, (byte)payload.Length, (byte)(payload.Length >> 8) };
            frame.AddRange(payload);
            byte a = 0, b = 0;
            for (int i = 2; i < frame.Count; i++) { a += frame[i]; b += a; }
            frame.Add(a);
            frame.Add(b);
            // The length is overwritten after the checksum, so the checksum still fits the real
            // payload while the header claims another length.
            if (length != null) { frame[4] = (byte)length; frame[5] = (byte)(length >> 8); }
            return frame.ToArray();
        }

        /// <summary>
        /// Latin1 maps each char to a single byte, control characters included.
        /// </summary>
        static byte[] Ascii(string s) => Encoding.Latin1.GetBytes(s);

        static List<QzMessage> Feed(params byte[][] parts)
        {
            var parser = new QzMessageParser();
            var received = new List<QzMessage>();
            parser.OnMessageReceived += (s, m) => received.Add(m);
            // Each byte goes in by its own Add call, so message boundaries never line up with the
            // chunks given.
            foreach (var b in parts.SelectMany(p => p)) parser.Add(b);
            return received;
        }

        static readonly string Vtg = Nmea("GPVTG,054.7,T,034.4,M,005.5,N,010.2,K,A");
        /// <summary>
        /// The payload holds '$' twice and a line feed, and none of these may start or end an NMEA
        /// sentence.
        /// </summary>
        static readonly byte[] Sfrbx = Ubx(0x02, 0x13, new byte[] { 5, 2, 1, 0, 8, (byte)'$', 0x24, 0x0a });

        [Fact]
        public void MixedStreamIsSplitAndBadChecksumDropped()
        {
            var gga = Nmea("GNGGA,123519,4807.038,N,01131.000,E,1,08,0.9,545.4,M,46.9,M,,");
            var badRmc = Nmea("GPRMC,225446,A,4916.45,N,12311.12,W,,,130525,,", 0x01);
            // sentences cut by a UBX frame and by the next '$' are dropped
            var messages = Feed(Ascii("\n\u0001xx" + gga + "$GPGSV,3,1"), Sfrbx, new byte[] { 0x00, 0xb5, 0x00, 0xff },
                Ascii(badRmc + "junk$GPGGA,12" + Vtg));

            Assert.Equal(3, messages.Count);
            Assert.Equal(gga.TrimEnd(), ((QzNmeaMessage)messages[0]).NmeaString);
            Assert.Equal(Sfrbx, Assert.IsType<QzUbxMessage>(messages[1]).RawData);
            Assert.Equal(Vtg.TrimEnd(), ((QzNmeaMessage)messages[2]).NmeaString);
        }

        [Theory]
        [InlineData("GNGGA,123519,4807.038,N,01131.000,E,1,08,0.9,545.4,M,46.9,M,,",
            "GN GGA Latitude=48.1173 Longitude=11.516667 Altitude=545.4 GeoidHeight=46.9 Quality=1 NumberOfSatelliteMax12=8 Hdop=0.9")]
        [InlineData("GPGGA,123519,4807.038,N,01131.000,E,0,03,9.9,545.4,M,46.9,M,,", "GP GGA Quality=0 NumberOfSatelliteMax12=3 Hdop=9.9")]
        [InlineData("GPRMC,225446.50,A,4916.45,S,12311.12,W,000.5,054.7,130525,020.3,E",
            "GP RMC Latitude=-49.274167 Longitude=-123.185333 CurrentDateTime=2025-05-13T22:54:46.5000000Z CourseOverGround=54.7")]
        [InlineData("GPRMC,225446,V,4916.45,N,12311.12,W,,,130525,,", "GP RMC CurrentDateTime=2025-05-13T22:54:46.0000000Z")]
        [InlineData("GNGSA,A,3,01,02,03,,,,,,,,,,1.5,0.9,1.2,1", "GN GSA Pdop=1.5 Hdop=0.9 Vdop=1.2")]
        [InlineData("GNGNS,014035.00,4332.69262,S,17235.48549,E,NRA,16,0.9,1005.543,6.5,,,V",
            "GN GNS Latitude=-43.544877 Longitude=172.591425 Altitude=1005.543 GeoidHeight=6.5 Quality=4 NumberOfSatellite=16 Hdop=0.9")]
        [InlineData("GNGNS,014035.00,4332.69262,S,17235.48549,E,NN,05,,,,,,V", "GN GNS Quality=0 NumberOfSatellite=5")]
        [InlineData("GPVTG,054.7,T,034.4,M,005.5,N,010.2,K,A", "GP VTG CourseOverGround=54.7")]
        [InlineData("QZZDA,201530.00,04,07,2024,00,00", "QZ ZDA CurrentDateTime=2024-07-04T20:15:30.0000000Z")]
        [InlineData("QZQSM,56,9AADF260540002C3F2587F8B101962082C41A588ACB1181623500011439D4D8", "QZ QSM")]
        public void SentenceFillsOnlyItsOwnFields(string body, string expected)
        {
            var values = ((QzNmeaMessage)Assert.Single(Feed(Ascii(Nmea(body))))).Values;
            // Lists every non-null NmeaData property: strings bare (talker and type), doubles to
            // at most six decimals, times in round-trip format. So 4807.038,N reads as 48 +
            // 7.038/60 = 48.1173, and S or W makes a value negative.
            var filled = typeof(NmeaData).GetProperties()
                .Select(p => (p.Name, Value: p.GetValue(values)))
                .Where(p => p.Value != null)
                .Select(p => p.Value switch
                {
                    string s => s,
                    double d => $"{p.Name}={d.ToString("0.######", CultureInfo.InvariantCulture)}",
                    DateTime t => $"{p.Name}={t.ToString("o", CultureInfo.InvariantCulture)}",
                    _ => $"{p.Name}={p.Value}",
                });
            Assert.Equal(expected, string.Join(" ", filled));
        }

        [Theory]
        [InlineData(30)]        // bad checksum: a length too long takes in the next sentence, found again by the resync
        [InlineData(0xffff)]    // length beyond any frame
        public void BrokenUbxIsDroppedAndParserResyncs(int length)
        {
            var broken = Ubx(0x02, 0x13, new byte[] { 5, 2, 1, 0, 8, 0, 0, 0 }, length);
            var messages = Feed(broken, Ascii(Vtg), Sfrbx);

            // Only the broken frame is lost; the VTG sentence it overlapped and the valid frame
            // after it both arrive.
            Assert.Equal(2, messages.Count);
            Assert.Equal(Vtg.TrimEnd(), ((QzNmeaMessage)messages[0]).NmeaString);
            Assert.Equal(Sfrbx, messages[1].RawData);
        }

        [Fact]
        public void TooLongSentenceIsDropped()
        {
            // The 300-character sentence is dropped without losing the VTG sentence that follows
            // it directly.
            var messages = Feed(Ascii(Nmea("GPTXT," + new string('A', 300)) + Vtg));
            Assert.Equal(Vtg.TrimEnd(), ((QzNmeaMessage)Assert.Single(messages)).NmeaString);
        }
    }
}
