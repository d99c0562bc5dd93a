/*
 * Holds a message's raw bytes, keeping the array reference exactly as passed in.
 */
namespace QzDroid.MessageParser
{
    public class QzMessage
    {
        public byte[] RawData { get; private set; }

        public QzMessage(byte[] RawData)
        {
            this.RawData = RawData;
        }
    }
}
