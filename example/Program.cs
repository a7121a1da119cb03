// The library's example: the host's part against the stand-in terminal of stubs/FaceTerminal.
namespace Selnenia.Device.FaceAccess.Example
{
    using Selnenia.Device.Common;
    using Selnenia.Device.Connection;
    using Selnenia.Device.FaceAccess;
    using Selnenia.Device.FaceAccess.Stubs;
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;

    /// <summary>
    /// Registered before the verify call below sets off a verification log. The handler asks for
    /// the logs from id to id and takes the first, then sets logged so that the wait at the end
    /// returns.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // The terminal listens on a loopback port it picks itself and exposes it as port. Its
            // version number has the top bit set, which the terminal's answer code takes to mean
            // Int64 user ids.
            using (FaceTerminal terminal = new FaceTerminal(0x80020105, "2.1.5200"))
            {
                TcpClient client = new TcpClient();
                client.Connect(IPAddress.Loopback, terminal.port);
                // Connect must run first, because TcpPort reads the remote end point and the
                // stream of a client that is already connected. This using block ends inside the
                // terminal's, so the device is disposed first.
                using (FaceAccessDevice device = new FaceAccessDevice(new SecureTransport(new TcpPort(client))))
                {
                    device.start();

                    ManualResetEventSlim logged = new ManualResetEventSlim();
                    device.on_verification_log += id =>
                    {
                        VerificationLog log = device.get_verification_logs(id, id)[0];
                        Console.WriteLine("verification log {0}: user {1}, {2}, at {3}", log.id, log.user, log.status, log.time);
                        logged.Set();
                    };

                    VersionInfo version = device.get_version();
                    Console.WriteLine("terminal version {0} (0x{1:X}), {2} ids", version.version_string, version.version_number, device.fw_type);

                    UserInfo user = new UserInfo();
                    // Fifteen digits is too large for an Int32, which fits the long ids chosen by
                    // the version number above.
                    user.id = 100000000000001;
                    user.name = "Ji-woo Park";
                    user.card_id = 4000123;
                    user.pin = "2468";
                    device.add_user(user);
                    FaceData face = new FaceData();
                    face.id = user.id;
                    face.data = new byte[] { 1, 2, 3, 4, 5 };
                    device.add_face(face);

                    UserInfo read = device.get_user(user.id);
                    Console.WriteLine("user {0}: {1}, card {2}, version {3}", read.id, read.name, read.card_id, read.version);
                    FaceData read_face = device.get_face(user.id);
                    Console.WriteLine("face {0}: {1} bytes, version {2}", read_face.id, read_face.data.Length, read_face.version);

                    terminal.verify(user.id, VerificationStatus.FaceAndCard, null);
                    // Waits at most ten seconds. If no log arrives, Wait returns false and Main
                    // still ends, disposing the device and then the terminal.
                    logged.Wait(TimeSpan.FromSeconds(10));
                }
            }
        }
    }
}
