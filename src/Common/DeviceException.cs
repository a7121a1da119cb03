namespace Selnenia.Device.Common
{
    using System;

    /// <summary>
    /// A request that failed: the code is the one the other end answered, or one of the local
    /// codes below when no usable answer came.
    /// </summary>
    public class DeviceException : Exception
    {
        // Sent by the end that does not know the message type.
        public const Int32 InvalidCommand = 1;
        // Raised locally by communicate.
        public const Int32 Timeout = -1;
        public const Int32 Disconnected = -2;
        public const Int32 UnexpectedResponse = -3;

        public DeviceException(Int32 code)
            : base(String.Format("device error {0}", code))
        {
            this.code = code;
        }
        public Int32 code { get; private set; }
    }
}
