namespace Selnenia.Device.FaceAccess.Tests
{
    using Selnenia.Device.Connection;
    using Selnenia.Device.FaceAccess.Stubs;
    using System;
    using System.Collections.Concurrent;
    using System.Net;
    using System.Net.Sockets;
    using Xunit;

    /// <summary>
    /// A FaceAccessDevice started against a FaceTerminal over loopback, as the example joins them.
    /// </summary>
    public sealed class Connected : IDisposable
    {
        public FaceTerminal terminal;
        public FaceAccessDevice device;

        public Connected(UInt32 version_number = 0x80020105, String version_string = "2.1.5200")
        {
            terminal = new FaceTerminal(version_number, version_string);
            TcpClient client = new TcpClient();
            client.Connect(IPAddress.Loopback, terminal.port);
            device = new FaceAccessDevice(new SecureTransport(new TcpPort(client)));
            device.start();
        }
        public static T take<T>(BlockingCollection<T> arrived)
        {
            T item;
            // TryTake waits at most 5000 ms, so an event that never comes fails the test with this
            // message instead of blocking it.
            Assert.True(arrived.TryTake(out item, 5000), "nothing arrived");
            return item;
        }
        public void Dispose()
        {
            device.Dispose();
            terminal.Dispose();
        }
    }
}
