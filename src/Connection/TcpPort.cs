namespace Selnenia.Device.Connection
{
    using System;
    using System.Net.Sockets;

    /// <summary>
    /// A connected TCP socket, named by the address and port of its other end.
    /// </summary>
    public class TcpPort : IDisposable
    {
        private TcpClient client_;

        public TcpPort(TcpClient client)
        {
            client_ = client;
            RemoteEndPoint = client.Client.RemoteEndPoint.ToString();
            stream = client.GetStream();
        }
        public String RemoteEndPoint { get; private set; }
        public NetworkStream stream { get; private set; }
        public void Dispose()
        {
            client_.Dispose();
        }
    }
}
