namespace QzDroid.MessageParser
{
    /// <summary>
    /// A u-blox UBX frame: RawData holds the whole frame (class at [2], id at [3], payload from [6])
    /// </summary>
    public class QzUbxMessage : QzMessage
    {
        public QzUbxMessage(byte[] RawData) : base(RawData)
        {
        }
    }
}
