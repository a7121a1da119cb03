namespace Selnenia.Device.Connection
{
    using Selnenia.Device.Common;
    using System;
    using System.Collections.Concurrent;

    /// <summary>
    /// One exchange of messages on a SecureTransport, opened by either end. The end that opened it
    /// sends the request and receives the answer; the other end answers with send.
    /// </summary>
    public class SecureTransaction : IDisposable
    {
        private SecureTransport transport_;
        private BlockingCollection<MessageParser> inbox_ = new BlockingCollection<MessageParser>();

        internal SecureTransaction(SecureTransport transport, UInt32 id, bool opened_here)
        {
            transport_ = transport;
            this.id = id;
            this.opened_here = opened_here;
        }
        internal UInt32 id { get; private set; }
        internal bool opened_here { get; private set; }

        public void send(MessageBuilder message)
        {
            transport_.send(this, message);
        }
        /// <summary>
        /// Waits for the next message from the other end on this transaction.
        /// </summary>
        public MessageParser receive(int timeout_ms)
        {
            MessageParser message;
            if (inbox_.TryTake(out message, timeout_ms))
                return message;
            throw new DeviceException(inbox_.IsAddingCompleted ? DeviceException.Disconnected : DeviceException.Timeout);
        }
        internal void deliver(MessageParser message)
        {
            inbox_.Add(message);
        }
        /// <summary>
        /// The connection is lost: a receive that waits, or comes later, fails.
        /// </summary>
        internal void lose()
        {
            inbox_.CompleteAdding();
        }
        public void Dispose()
        {
            transport_.end(this);
        }
    }
}
