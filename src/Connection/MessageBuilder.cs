namespace Selnenia.Device.Connection
{
    using System;
    using System.IO;

    /// <summary>
    /// A message to send: its type and a writer over its body.
    /// </summary>
    public class MessageBuilder
    {
        private MemoryStream body_ = new MemoryStream();

        public MessageBuilder()
        {
            writer = new BinaryWriter(body_);
        }
        public UInt32 type { get; set; }
        public BinaryWriter writer { get; private set; }
        public byte[] to_bytes()
        {
            writer.Flush();
            return body_.ToArray();
        }
    }
}
