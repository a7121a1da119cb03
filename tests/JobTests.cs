namespace Selnenia.Device.FaceAccess.Tests
{
    using Selnenia.Device.Common;
    using Selnenia.Device.Connection;
    using Selnenia.Device.FaceAccess.Stubs;
    using Selnenia.Device.Util;
    using System;
    using System.Collections.Concurrent;
    using System.Linq;
    using Xunit;

    /// <summary>
    /// One test a job, through FaceAccessDevice and the stand-in terminal.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Builds a user with a fixed PIN and start date. The card number keeps only the last three
        /// digits of the id, so id 100000000000001 gives 4000001 and id 2 gives 4000002. Ids that
        /// are equal modulo 1000 share a card number.
        /// </summary>
        private static UserInfo new_user(long id, String name)
        {
            UserInfo user = new UserInfo();
            user.id = id;
            user.name = name;
            user.card_id = 4000000 + id % 1000;
            user.pin = "2468";
            user.valid_from = new DateTime(2026, 1, 1, 8, 0, 0);
            return user;
        }

        [Fact]
        public void start_connects_and_dispose_closes_the_connection()
        {
            // Created without using, because the test disposes the device itself and then checks
            // the connection from the terminal's side before disposing the terminal.
            Connected c = new Connected();
            c.device.ping();
            c.device.Dispose();
            // A ping from the terminal's end of the transport must fail once the device has closed
            // its end.
            Assert.Throws<DeviceException>(() => new DeviceUtil().ping(c.terminal.transport));
            c.terminal.Dispose();
        }

        [Fact]
        public void identify_the_terminal()
        {
            using (Connected c = new Connected(0x80020105, "2.1.5200"))
            {
                c.device.ping();
                VersionInfo version = c.device.get_version();
                // The terminal was built with 0x80020105, but the device is expected to report
                // 0x20105, so this checks the conversion rather than a plain copy.
                Assert.Equal(0x20105u, version.version_number);
                Assert.Equal("2.1.5200", version.version_string);
                Assert.Equal(FirmwareType.UserId_15Digit, c.device.fw_type);
                Assert.Equal(c.terminal.serial_number, c.device.unique_serial_number);
                Assert.Equal(c.terminal.room_id, c.device.get_room_id());
            }
        }

        [Fact]
        public void clock()
        {
            using (Connected c = new Connected())
            {
                // Whole seconds compared for exact equality, so any part of the time lost on the
                // round trip would fail this.
                DateTime time = new DateTime(2026, 12, 14, 10, 30, 15);
                c.device.set_time(time);
                Assert.Equal(time, c.device.get_time());
            }
        }

        [Fact]
        public void jobs_on_the_terminal()
        {
            using (Connected c = new Connected())
            {
                c.terminal.jobs.Add(new Job { id = 7, name = "sync" });
                c.terminal.jobs.Add(new Job { id = 9, name = "backup" });
                Assert.Equal(new[] { "7 sync", "9 backup" }, c.device.query_jobs().Select(job => job.id + " " + job.name));
                c.device.stop_job(7);
                Assert.Equal(new UInt32[] { 9 }, c.device.query_jobs().Select(job => job.id));
                Assert.Equal(FaceTerminal.NoSuchJob, Assert.Throws<DeviceException>(() => c.device.stop_job(7)).code);
            }
        }

        [Fact]
        public void clear_data_and_restart()
        {
            using (Connected c = new Connected())
            {
                c.device.add_user(new_user(1, "A"));
                // clear_data must remove the user added just before, leaving the version list
                // empty.
                c.device.clear_data();
                Assert.Empty(c.device.get_all_user_version());
                c.device.restart();
                // restart is the only action recorded in this test, so the list holds just that
                // entry.
                Assert.Equal(new[] { "Restart" }, c.terminal.actions);
            }
        }

        [Fact]
        public void users()
        {
            using (Connected c = new Connected())
            {
                // A fifteen-digit id, beyond the range of Int32, checks that large ids survive the
                // round trip.
                UserInfo first = new_user(100000000000001, "Ji-woo Park");
                first.timezone2 = 9;
                first.timezone5 = 3;
                first.access_notice = true;
                // add_user returns the stored version, which is kept on the object so the later
                // comparisons can use it.
                first.version = c.device.add_user(first);
                long second = c.device.add_user(new_user(2, "Min Lee"));
                // The order of get_all_user_version is not relied on. Sorting by string length
                // puts the short "2 …" line ahead of the fifteen-digit id line, as long as the two
                // versions don't differ enough in length to reverse that.
                Assert.Equal(new[] { "2 " + second, first.id + " " + first.version },
                             c.device.get_all_user_version().Select(o => o.id + " " + o.version).OrderBy(s => s.Length));
                Assert.Equal(second, c.device.get_user_version(2).version);

                UserInfo read = c.device.get_user(first.id);
                Assert.Equal(first.version, read.version);
                Assert.Equal("Ji-woo Park", read.name);
                Assert.Equal(first.card_id, read.card_id);
                Assert.Equal("2468", read.pin);
                Assert.Equal(first.valid_from, read.valid_from);
                Assert.Null(read.valid_until);
                // Only timezone2 and timezone5 were set. The other three are expected to read back
                // as 1.
                Assert.Equal(new byte[] { 1, 9, 1, 1, 3 }, new[] { read.timezone1, read.timezone2, read.timezone3, read.timezone4, read.timezone5 });
                Assert.True(read.access_notice);

                read.name = "Ji-woo Kim";
                // Setting pin to null and modifying must clear the stored PIN. Fields left alone,
                // such as the timezones and access_notice, must survive the modify unchanged.
                read.pin = null;
                read.version = c.device.modify_user(read);
                UserInfo modified = c.device.get_user(first.id);
                Assert.Equal(read.version, modified.version);
                Assert.Equal("Ji-woo Kim", modified.name);
                Assert.Null(modified.pin);
                Assert.Equal(new byte[] { 1, 9, 1, 1, 3 }, new[] { modified.timezone1, modified.timezone2, modified.timezone3, modified.timezone4, modified.timezone5 });
                Assert.True(modified.access_notice);

                c.device.delete_user(modified);
                // After delete_user, both lookups return null rather than throwing.
                Assert.Null(c.device.get_user(first.id));
                Assert.Null(c.device.get_user_version(first.id));
            }
        }

        [Fact]
        public void faces()
        {
            using (Connected c = new Connected())
            {
                FaceData face = new FaceData();
                face.id = 5;
                face.data = new byte[] { 1, 2, 3 };
                // Each add or modify returns a version that must match what get_face_version and
                // get_face report.
                face.version = c.device.add_face(face);
                Assert.Equal(face.version, c.device.get_face_version(5).version);
                Assert.Equal(face.data, c.device.get_face(5).data);

                // The data shrinks from three bytes to two, so any old byte left behind would make
                // the comparison below fail.
                face.data = new byte[] { 4, 5 };
                face.version = c.device.modify_face(face);
                FaceData read = c.device.get_face(5);
                Assert.Equal(face.version, read.version);
                Assert.Equal(face.data, read.data);

                c.device.delete_face(read);
                // After delete_face, both lookups give null rather than throwing.
                Assert.Null(c.device.get_face_version(5));
                Assert.Null(c.device.get_face(5));
            }
        }

        [Fact]
        public void user_photos()
        {
            using (Connected c = new Connected())
            {
                // Byte values run from 1 to 251 (i % 251 + 1) and are never zero, so the zero
                // padding checked below can't be mistaken for photo data.
                byte[] photo = Enumerable.Range(0, 3000).Select(i => (byte)(i % 251 + 1)).ToArray();
                Assert.True(c.device.set_user_photo(3, photo));
                byte[] read;
                c.device.get_user_photo(3, out read);
                // The photo comes back at MaxUserPhotoSize bytes: the 3000 written bytes followed
                // by zeros.
                Assert.Equal(c.device.MaxUserPhotoSize, read.Length);
                Assert.Equal(photo, read.Take(3000));
                Assert.All(read.Skip(3000), b => Assert.Equal(0, b));
                // A user with no photo gives a null array.
                c.device.get_user_photo(4, out read);
                Assert.Null(read);
            }
        }

        [Fact]
        public void door_and_display_control()
        {
            using (Connected c = new Connected())
            {
                c.device.unlock_door(5);
                c.device.unlock_door(null);
                c.device.show_verify_error(3);
                c.device.reset_state();
                c.device.sleep();
                c.device.camera_led_on();
                c.device.camera_led_off();
                Assert.Equal(new[] { "UnlockDoor 5", "UnlockDoor", "ShowVerifyError 3", "ResetState", "Sleep", "CameraLedOn", "CameraLedOff" },
                             c.terminal.actions);
            }
        }

        [Fact]
        public void capture_modes_and_events()
        {
            using (Connected c = new Connected())
            {
                var arrived = new BlockingCollection<String>();
                // The handlers only record what arrived. take then waits for each entry in turn,
                // so a missing or misrouted event fails the test.
                c.device.on_capture_face += data => arrived.Add("face " + data.Length);
                c.device.on_capture_card += data => arrived.Add("card " + data[0]);
                c.device.on_capture_pin += pin => arrived.Add("pin " + pin);
                c.device.on_pin_cancel += () => arrived.Add("cancel");

                c.device.set_face_capture_mode(CaptureMode.Single);
                c.device.set_card_capture_mode(CaptureMode.Prompt);
                c.device.set_pin_input_mode(CaptureMode.Contiguous);
                Assert.Equal(CaptureMode.Prompt, c.terminal.card_capture_mode);

                // Each terminal action is followed by its own take, so events are matched one at a
                // time and in order.
                c.terminal.capture_face(new byte[12]);
                Assert.Equal("face 12", Connected.take(arrived));
                c.terminal.capture_card(new byte[] { 42 });
                Assert.Equal("card 42", Connected.take(arrived));
                c.terminal.enter_pin("1357");
                Assert.Equal("pin 1357", Connected.take(arrived));
                c.terminal.cancel_pin();
                Assert.Equal("cancel", Connected.take(arrived));
            }
        }

        [Fact]
        public void verification_and_photo_logs()
        {
            using (Connected c = new Connected())
            {
                var arrived = new BlockingCollection<long>();
                c.device.on_verification_log += id => arrived.Add(id);
                byte[] photo = { 9, 8, 7 };
                // The verify also stores a photo, which should set has_photo on the resulting log.
                c.terminal.verify(100000000000001, VerificationStatus.FaceAndPin, photo);
                // The log id comes from the event. With a single log, the range must start and end
                // at that id.
                long log_id = Connected.take(arrived);

                long start, end;
                c.device.get_verification_log_range(out start, out end);
                Assert.Equal(log_id, start);
                Assert.Equal(log_id, end);
                VerificationLog log = c.device.get_verification_logs(start, end).Single();
                Assert.Equal(100000000000001, log.user);
                Assert.Equal(VerificationStatus.FaceAndPin, log.status);
                Assert.Equal(c.terminal.time, log.time);
                Assert.True(log.has_photo);

                Assert.Equal(photo, c.device.get_photo_log(log_id));
                // Deleting the photo keeps the log entry but clears has_photo. Only
                // delete_verification_logs removes the entry itself.
                c.device.delete_photo_log(log_id);
                Assert.False(c.device.get_verification_logs(start, end).Single().has_photo);
                c.device.delete_verification_logs(start, end);
                Assert.Empty(c.device.get_verification_logs(start, end));
            }
        }

        [Fact]
        public void system_logs()
        {
            using (Connected c = new Connected())
            {
                var arrived = new BlockingCollection<long>();
                c.device.on_system_log += id => arrived.Add(id);
                c.device.add_user(new_user(77, "Su-bin"));
                long log_id = Connected.take(arrived);

                long start, end;
                c.device.get_system_log_range(out start, out end);
                // Only the end of the range is pinned to the new id. The start may be earlier if
                // other entries exist.
                Assert.Equal(log_id, end);
                SystemLog log = c.device.get_system_logs(log_id, log_id).Single();
                Assert.Equal(SystemLogType.UserAdded, log.type);
                // param1 carries the added user's id.
                Assert.Equal(77, log.param1);
                c.device.delete_system_logs(start, end);
                Assert.Empty(c.device.get_system_logs(start, end));
            }
        }

        [Fact]
        public void master_pin()
        {
            using (Connected c = new Connected())
            {
                c.device.set_master_pin("9753");
                Assert.Equal("9753", c.device.get_master_pin());
                c.device.set_master_pin(null);
                Assert.Null(c.device.get_master_pin());
                // An empty string reads back as null, the same as clearing with null.
                c.device.set_master_pin("");
                Assert.Null(c.device.get_master_pin());
            }
        }

        [Fact]
        public void device_settings()
        {
            using (Connected c = new Connected())
            {
                // Every setter runs before any getter, so a setting that overwrote another would
                // show up in the reads below.
                FaceAccessDevice d = c.device;
                d.set_language(Language.Portuguese);
                d.set_sound_volume(7);
                d.set_verify_mode(VerifyMode.FaceAndCard);
                d.set_photo_setting(PhotoSetting.RealTimeCamera);
                d.set_auto_sleep(30);
                d.set_verification_log_warning(900);
                d.set_system_log_warning(800);
                d.set_reverify_time(4);
                d.set_door_open_time(6);
                d.set_door_open_timeout(60);
                d.set_door_sensor_type(DoorSensorType.NormalClose);
                d.set_watch_tamper(true);
                d.set_wiegand_type(WiegandType._34);
                d.set_manager_email("admin@example.com");
                d.set_device_email("door1@example.com");

                Assert.Equal(Language.Portuguese, d.get_language());
                Assert.Equal(7, d.get_sound_volume());
                Assert.Equal(VerifyMode.FaceAndCard, d.get_verify_mode());
                Assert.Equal(PhotoSetting.RealTimeCamera, d.get_photo_setting());
                Assert.Equal(30, d.get_auto_sleep());
                Assert.Equal(900, d.get_verification_log_warning());
                Assert.Equal(800, d.get_system_log_warning());
                Assert.Equal(4, d.get_reverify_time());
                Assert.Equal(6, d.get_door_open_time());
                Assert.Equal(60, d.get_door_open_timeout());
                Assert.Equal(DoorSensorType.NormalClose, d.get_door_sensor_type());
                Assert.True(d.get_watch_tamper());
                Assert.Equal(WiegandType._34, d.get_wiegand_type());
                Assert.Equal("admin@example.com", d.get_manager_email());
                Assert.Equal("door1@example.com", d.get_device_email());
            }
        }

        [Fact]
        public void attendance_time_sections()
        {
            using (Connected c = new Connected())
            {
                // Ten sections alternate between enabled and disabled, cycle the status through
                // six values and get distinct times. For i = 3 that is disabled, status 3, minutes
                // 185 to 230.
                AttendanceTimeSection[] sections = Enumerable.Range(0, 10).Select(i => new AttendanceTimeSection
                {
                    enabled = i % 2 == 0,
                    status = (AttendanceStatus)(i % 6),
                    start_time_in_minutes = 60 * i + 5,
                    end_time_in_minutes = 60 * i + 50,
                }).ToArray();
                c.device.set_attendance_time_section(sections);
                // Compared as tuples of the four fields, so both the values and their order must
                // survive.
                Assert.Equal(sections.Select(o => (o.enabled, o.status, o.start_time_in_minutes, o.end_time_in_minutes)),
                             c.device.get_attendance_time_section().Select(o => (o.enabled, o.status, o.start_time_in_minutes, o.end_time_in_minutes)));
            }
        }

        [Fact]
        public void access_timezones()
        {
            using (Connected c = new Connected())
            {
                // The 350 entries make 50 timezones of seven days each. For i = 8 that is timezone
                // 2, day 1, minutes 8 to 1431. Only the first 70 entries, timezones 1 to 10, ask
                // for FaceAndPin.
                AccessTimezone[] timezones = Enumerable.Range(0, 350).Select(i => new AccessTimezone
                {
                    Timezone = i / 7 + 1,
                    Weekday = (AccessTimezone.Day)(i % 7),
                    StartTime = i,
                    EndTime = 1439 - i,
                    Verification = i < 70 ? TzVerifyMode.FaceAndPin : TzVerifyMode.SystemDefault,
                }).ToArray();
                c.device.set_access_timezone(timezones);
                // The list must come back in the same order it was sent, with every field intact.
                Assert.Equal(timezones.Select(o => (o.Timezone, o.Weekday, o.StartTime, o.EndTime, o.Verification)),
                             c.device.get_access_timezone().Select(o => (o.Timezone, o.Weekday, o.StartTime, o.EndTime, o.Verification)));
            }
        }

        [Fact]
        public void bells()
        {
            using (Connected c = new Connected())
            {
                // 24 bells, one per hour at half past (i = 23 gives minute 1410), with the first
                // three enabled and tones cycling through Bell.NumTones.
                Bell[] bells = Enumerable.Range(0, 24).Select(i => new Bell
                {
                    enabled = i < 3,
                    tone = i % Bell.NumTones,
                    time_in_minutes = 60 * i + 30,
                }).ToArray();
                // The ring count is a separate argument and comes back through its own out
                // parameter.
                c.device.set_bells(bells, 4);
                Bell[] read;
                int ring_count;
                c.device.get_bells(out read, out ring_count);
                Assert.Equal(4, ring_count);
                Assert.Equal(bells.Select(o => (o.enabled, o.tone, o.time_in_minutes)),
                             read.Select(o => (o.enabled, o.tone, o.time_in_minutes)));
            }
        }

        [Fact]
        public void what_the_terminal_sends_by_itself()
        {
            using (Connected c = new Connected())
            {
                // The terminal raises an approach without being asked, and the device must pass it
                // to on_human_approach.
                var approached = new BlockingCollection<bool>();
                c.device.on_human_approach += () => approached.Add(true);
                c.terminal.approach();
                Assert.True(Connected.take(approached));

                // A handler that throws, or a body too short to read, leaves the next one accepted.
                c.device.on_pin_cancel += () => throw new InvalidOperationException();
                // The throwing handler runs on this cancel. short_log then carries a type but no
                // body and is sent straight through a transaction on the terminal's transport.
                c.terminal.cancel_pin();
                MessageBuilder short_log = new MessageBuilder();
                short_log.type = 0x38023;
                using (SecureTransaction transaction = c.terminal.transport.begin_transaction())
                    transaction.send(short_log);
                // A second approach after both bad messages must still be delivered.
                c.terminal.approach();
                Assert.True(Connected.take(approached));

                // DeviceUtil talks over the terminal's end of the transport, so the device is the
                // side that answers here.
                DeviceUtil util = new DeviceUtil();
                util.ping(c.terminal.transport);
                MessageBuilder unknown = new MessageBuilder();
                unknown.type = 0x3ffff;
                // A message type the device doesn't handle must come back as
                // DeviceException.InvalidCommand instead of going unanswered.
                Assert.Equal(DeviceException.InvalidCommand,
                             Assert.Throws<DeviceException>(() => util.communicate(c.terminal.transport, unknown, 0x3ffff | 0x4000)).code);

                // Once the terminal is disposed, a device call must fail with DeviceException.
                c.terminal.Dispose();
                Assert.Throws<DeviceException>(() => c.device.ping());
            }
        }
    }
}
