/*
 * Runs the face-terminal device client against an in-process terminal stub, usually through the
 * Connected helper, which supplies a device end and a terminal end. Most tests call methods on
 * c.device and check what comes back. Some instead drive c.terminal, for example by verifying a
 * user or entering a PIN, and then wait on a BlockingCollection for the device's event. The last
 * test builds its own TCP relay between device and stub so it can record the bytes the device
 * sends.
 */
namespace Selnenia.Device.FaceAccess.Tests
{
    using Selnenia.Device.Common;
    using Selnenia.Device.Connection;
    using Selnenia.Device.FaceAccess.Stubs;
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading.Tasks;
    using Xunit;

    /// <summary>
    /// The rules the jobs rest on: id widths, firmware versions, error replies, argument checks,
    /// events and the encryption of the connection.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void eight_digit_firmware_carries_ids_as_int32()
        {
            using (Connected c = new Connected(0x00020105, "2.1.5200"))
            {
                UserInfo user = new UserInfo();
                user.id = 87654321;
                user.name = "Hana";
                user.card_id = 55;
                // The assertion below checks fw_type after this call, so it covers the type the
                // device settled on while holding an eight-digit user.
                Int64 version = c.device.add_user(user);
                Assert.Equal(FirmwareType.UserId_8Digit, c.device.fw_type);
                UserVersion listed = c.device.get_all_user_version().Single();
                // 87654321 must come back whole, as 87654321L, in the version listing next to the
                // version that add_user returned.
                Assert.Equal((87654321L, version), (listed.id, listed.version));
                Assert.Equal("Hana", c.device.get_user(87654321).name);

                var arrived = new BlockingCollection<long>();
                c.device.on_verification_log += id => arrived.Add(id);
                c.terminal.verify(87654321, VerificationStatus.Face, null);
                // Waits for the event handler to deliver the log id, then reads back exactly that
                // one log by passing it as both ends of the range.
                long log_id = Connected.take(arrived);
                VerificationLog log = c.device.get_verification_logs(log_id, log_id).Single();
                Assert.Equal(87654321, log.user);
                Assert.Equal(VerificationStatus.Face, log.status);
                Assert.False(log.has_photo);
            }
        }

        [Fact]
        public void timezones_come_with_firmware_from_2_1_5200()
        {
            // A version of 2.1.5200 or later turns timezones on. The two-part "3.0" is expected
            // false even though 3.0.0 is true.
            foreach (var (version, expected) in new[] { ("2.1.5199", false), ("2.1.5200", true), ("2.2.0", true), ("3.0.0", true), ("3.0", false) })
            {
                using (Connected c = new Connected(0x80000000, version))
                {
                    // Fetches the version from the terminal before asking whether it supports
                    // timezones.
                    c.device.get_version();
                    Assert.Equal(expected, c.device.check_version_with_timezone());
                }
            }
            using (Connected c = new Connected(0x80000000, "2.1.5199"))
            {
                UserInfo user = new UserInfo();
                user.id = 12;
                user.name = "Old firmware";
                user.card_id = 99;
                user.pin = "1111";
                c.device.add_user(user);
                UserInfo read = c.device.get_user(12);
                // On firmware without timezones, the card id and PIN still round-trip, and
                // timezone1 reads back as 0.
                Assert.Equal((99L, "1111", (byte)0), (read.card_id.Value, read.pin, read.timezone1));
            }
        }

        [Fact]
        public void an_error_reply_throws_its_code()
        {
            using (Connected c = new Connected())
            {
                UserInfo user = new UserInfo();
                user.id = 3;
                user.name = "Stale";
                user.version = c.device.add_user(user);
                // The first modify carries the version from add_user and succeeds. Its result is
                // discarded, so user.version stays stale.
                c.device.modify_user(user);
                // The second modify resends that stale version, and the terminal's error reply
                // surfaces as a DeviceException holding the reply code.
                DeviceException e = Assert.Throws<DeviceException>(() => c.device.modify_user(user));
                Assert.Equal(FaceTerminal.VersionMismatch, e.code);
            }
        }

        [Fact]
        public void fixed_tables_refuse_the_wrong_length_and_send_null_entries_as_defaults()
        {
            using (Connected c = new Connected())
            {
                // Each of these is one entry off the required length: 10 sections, 350 access
                // timezones and 24 bells.
                Assert.Throws<ArgumentException>(() => c.device.set_attendance_time_section(new AttendanceTimeSection[9]));
                Assert.Throws<ArgumentException>(() => c.device.set_access_timezone(new AccessTimezone[349]));
                Assert.Throws<ArgumentException>(() => c.device.set_bells(new Bell[25], 1));

                AttendanceTimeSection[] sections = new AttendanceTimeSection[10];
                sections[0] = new AttendanceTimeSection { enabled = true, start_time_in_minutes = 480 };
                c.device.set_attendance_time_section(sections);
                AttendanceTimeSection[] read = c.device.get_attendance_time_section();
                Assert.Equal(480, read[0].start_time_in_minutes);
                // Null entries in the sent array read back as disabled sections with zero start
                // and end.
                Assert.All(read.Skip(1), o => Assert.Equal((false, 0, 0), (o.enabled, o.start_time_in_minutes, o.end_time_in_minutes)));

                c.device.set_access_timezone(new AccessTimezone[350]);
                Assert.All(c.device.get_access_timezone(), o => Assert.Equal((0, 0, TzVerifyMode.SystemDefault), (o.Timezone, o.EndTime, o.Verification)));
                Bell[] bells = new Bell[24];
                bells[23] = new Bell { enabled = true, time_in_minutes = 1439 };
                // The second argument corresponds to the ring_count that get_bells reads back,
                // which this test does not check.
                c.device.set_bells(bells, 2);
                Bell[] read_bells;
                int ring_count;
                c.device.get_bells(out read_bells, out ring_count);
                Assert.Equal((true, 1439), (read_bells[23].enabled, read_bells[23].time_in_minutes));
                Assert.False(read_bells[0].enabled);
            }
        }

        [Fact]
        public void user_photo_refuses_more_than_8192_bytes()
        {
            using (Connected c = new Connected())
            {
                // 8193 is one byte over the 8192-byte limit.
                Assert.Throws<ArgumentOutOfRangeException>(() => c.device.set_user_photo(1, new byte[8193]));
            }
        }

        [Fact]
        public void sections_and_bells_refuse_out_of_range_minutes_and_tones()
        {
            AttendanceTimeSection section = new AttendanceTimeSection();
            // Minutes run from 0 to 1439, so both 1440 and -1 are rejected by the setter.
            Assert.Throws<ArgumentOutOfRangeException>(() => section.start_time_in_minutes = 1440);
            Assert.Throws<ArgumentOutOfRangeException>(() => section.end_time_in_minutes = -1);
            Bell bell = new Bell { tone = 2 };
            Assert.Throws<ArgumentOutOfRangeException>(() => bell.tone = Bell.NumTones);
            // A rejected tone leaves the earlier value of 2 in place.
            Assert.Equal(2, bell.tone);
            Assert.Throws<ArgumentOutOfRangeException>(() => bell.time_in_minutes = 1440);
        }

        [Fact]
        public void a_removed_subscriber_is_no_longer_called()
        {
            using (Connected c = new Connected())
            {
                var removed = new BlockingCollection<String>();
                var kept = new BlockingCollection<String>();
                // The handler is kept in a variable because removing it needs the same delegate
                // instance that was added.
                PinCaptureHandler handler = pin => removed.Add(pin);
                c.device.on_capture_pin += handler;
                c.device.on_capture_pin += pin => kept.Add(pin);
                c.device.on_capture_pin -= handler;
                // Switches the device to prompting for a PIN before the terminal enters one.
                c.device.set_pin_input_mode(CaptureMode.Prompt);
                c.terminal.enter_pin("4321");
                Assert.Equal("4321", Connected.take(kept));
                // By the time the kept handler has received its PIN, the event has been raised, so
                // an empty collection here means the removed handler was not called.
                Assert.Empty(removed);
            }
        }

        [Fact]
        public void what_crosses_the_socket_is_not_the_plain_body()
        {
            using (FaceTerminal terminal = new FaceTerminal(0x80020105, "2.1.5200"))
            {
                // A relay between the two ends keeps what the device sends.
                TcpListener relay = new TcpListener(IPAddress.Loopback, 0);
                // Port 0 lets the OS pick a free port. The listener is stopped after its one
                // accept.
                relay.Start();
                TcpClient client = new TcpClient();
                client.Connect(IPAddress.Loopback, ((IPEndPoint)relay.LocalEndpoint).Port);
                TcpClient inner = relay.AcceptTcpClient();
                relay.Stop();
                TcpClient outer = new TcpClient();
                outer.Connect(IPAddress.Loopback, terminal.port);
                MemoryStream seen = new MemoryStream();
                // Traffic from the terminal back to the device is forwarded unchanged.
                Task.Run(() => outer.GetStream().CopyToAsync(inner.GetStream()));
                Task.Run(() =>
                {
                    byte[] buffer = new byte[4096];
                    int read;
                    while ((read = inner.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Each chunk from the device is recorded and then forwarded to the
                        // terminal. The lock guards the stream against the read on the test
                        // thread.
                        lock (seen) seen.Write(buffer, 0, read);
                        outer.GetStream().Write(buffer, 0, read);
                    }
                });

                // The device reaches the stub only through the relay, wrapped in SecureTransport.
                using (FaceAccessDevice device = new FaceAccessDevice(new SecureTransport(new TcpPort(client))))
                {
                    device.start();
                    device.set_master_pin("secret-master-pin");
                    Assert.Equal("secret-master-pin", device.get_master_pin());
                }
                String sent;
                // Latin1 maps each byte to exactly one char, so a byte sequence can be searched
                // for as a substring.
                lock (seen) sent = Encoding.Latin1.GetString(seen.ToArray());
                // Requires that real traffic was captured, so the search below isn't vacuous.
                Assert.True(sent.Length > 100);
                // Checks for the PIN's UTF-16 bytes (Encoding.Unicode), so the plain PIN text must
                // not appear anywhere in what the device sent.
                Assert.DoesNotContain(Encoding.Latin1.GetString(Encoding.Unicode.GetBytes("secret-master-pin")), sent);
                inner.Dispose();
                outer.Dispose();
            }
        }
    }
}
