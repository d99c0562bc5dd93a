/*
 * Turns bytes fed one at a time through Add into complete messages: a state machine collects
 * either an NMEA sentence started by '$' or a UBX frame started by B5 62, checks its checksum and
 * raises OnMessageReceived with a QzNmeaMessage or QzUbxMessage. Bytes outside a message are
 * dropped until a start byte comes. Buffer and state persist between calls and nothing guards
 * them, so one parser serves one stream fed from one thread at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace QzDroid.MessageParser
{
    /// <summary>
    /// Splits a byte stream into NMEA sentences ("$...*hh\r\n") and UBX frames (B5 62 ...)
    /// </summary>
    public class QzMessageParser
    {
        /// <summary>
        /// Longest sentence body kept; a longer line is abandoned and parsing restarts at its next
        /// byte.
        /// </summary>
        const int MaxNmeaLength = 256;
        /// <summary>
        /// A frame claiming a longer payload is taken as a false start.
        /// </summary>
        const int MaxUbxPayloadLength = 4096;

        enum States
        {
            Idle,
            Nmea,
            Ubx,
        }

        public event EventHandler<QzMessage> OnMessageReceived;

        States state = States.Idle;
        readonly List<byte> buffer = new List<byte>();

        /// <summary>
        /// Event handlers run synchronously inside Add, on the caller's thread.
        /// </summary>
        public void Add(byte b)
        {
            switch (state)
            {
                case States.Idle:
                    Start(b);
                    break;

                case States.Nmea:
                    // Either CR or LF ends the sentence; the buffer holds '$' up to the checksum
                    // digits with no line end. The second byte of a CR LF pair arrives in Idle and
                    // is dropped.
                    if (b == '\r' || b == '\n')
                    {
                        state = States.Idle;
                        if (IsValidNmea())
                        {
                            OnMessageReceived?.Invoke(this, new QzNmeaMessage(buffer.ToArray()));
                        }
                    }
                    else if (b < 0x20 || b > 0x7e || b == '$' || buffer.Count >= MaxNmeaLength)
                    {
                        // A control or non-ASCII byte, a new '$' or a full buffer aborts the
                        // sentence; Start keeps the byte if it begins a message, so a '$' inside a
                        // broken sentence starts the next one.
                        Start(b);
                    }
                    else
                    {
                        buffer.Add(b);
                    }
                    break;

                case States.Ubx:
                    buffer.Add(b);
                    // buffer[0] is B5; the second byte must be 62, otherwise this byte is tried as
                    // a start.
                    if (buffer.Count == 2)
                    {
                        if (b != 0x62)
                        {
                            Start(b);
                        }
                    }
                    else if (buffer.Count == 6)
                    {
                        // Six bytes give sync, class, id and the two length bytes, enough to judge
                        // the payload length.
                        if (UbxPayloadLength > MaxUbxPayloadLength)
                        {
                            Resync();
                        }
                    }
                    else if (buffer.Count > 6 && buffer.Count == UbxPayloadLength + 8)
                    {
                        // A frame is 2 sync, class, id, 2 length, payload and 2 checksum bytes, so
                        // a 4-byte payload completes at 12 bytes.
                        if (IsValidUbx())
                        {
                            state = States.Idle;
                            OnMessageReceived?.Invoke(this, new QzUbxMessage(buffer.ToArray()));
                        }
                        else
                        {
                            // A bad checksum may mean a false B5 start, so the bytes after it are
                            // searched again.
                            Resync();
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Begins a message if b is a start byte, else stays Idle with an empty buffer.
        /// </summary>
        void Start(byte b)
        {
            buffer.Clear();
            if (b == '$')
            {
                state = States.Nmea;
            }
            else if (b == 0xb5)
            {
                state = States.Ubx;
            }
            else
            {
                state = States.Idle;
                return;
            }
            buffer.Add(b);
        }

        // A broken UBX frame: look for the next start byte in what was taken after its first byte
        void Resync()
        {
            // Copied out before Clear because Add refills the same buffer; the first byte is
            // skipped or the same false start would be found again. Replaying can raise messages
            // found inside these bytes.
            var bytes = buffer.GetRange(1, buffer.Count - 1);
            buffer.Clear();
            state = States.Idle;
            foreach (var b in bytes)
            {
                Add(b);
            }
        }

        /// <summary>
        /// Little-endian: bytes 10 01 give 0x110 = 272.
        /// </summary>
        int UbxPayloadLength => buffer[4] | (buffer[5] << 8);

        bool IsValidUbx()
        {
            // 8-bit Fletcher sum over class, id, length and payload; byte arithmetic wraps modulo
            // 256.
            byte a = 0, b = 0;
            for (int i = 2; i < buffer.Count - 2; i++)
            {
                a += buffer[i];
                b += a;
            }
            return a == buffer[buffer.Count - 2] && b == buffer[buffer.Count - 1];
        }

        bool IsValidNmea()
        {
            int n = buffer.Count;
            // The sentence must end in '*' and two hex digits.
            if (n < 4 || buffer[n - 3] != '*')
            {
                return false;
            }
            // Hex digits of either case parse, e.g. "4F" gives 79.
            if (!int.TryParse(Encoding.ASCII.GetString(buffer.GetRange(n - 2, 2).ToArray()), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int expected))
            {
                return false;
            }
            int sum = 0;
            // XOR of every byte between '$' and '*', both excluded.
            for (int i = 1; i < n - 3; i++)
            {
                sum ^= buffer[i];
            }
            return sum == expected;
        }
    }
}
