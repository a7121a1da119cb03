namespace Selnenia.Device.Connection
{
    using System;
    using System.IO;

    /// <summary>
    /// A message received: its type and a reader over its body.
    /// </summary>
    public class MessageParser
    {
        public MessageParser(UInt32 type, byte[] body)
        {
            this.type = type;
            reader = new BinaryReader(new MemoryStream(body));
        }
        public UInt32 type { get; private set; }
        public BinaryReader reader { get; private set; }
    }
}
