// A stand-in for the face-recognition access terminal, so that the library runs without the
// device: it speaks the terminal's side of the same protocol over loopback and answers
// FaceAccessDevice and DeviceUtil from what it keeps in memory. It is not the terminal's firmware.
namespace Selnenia.Device.FaceAccess.Stubs
{
    using Selnenia.Device.Common;
    using Selnenia.Device.Connection;
    using Selnenia.Device.FaceAccess;
    using Selnenia.Device.Util;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;

    public class FaceTerminal : IDisposable
    {
        // The requests it answers; each reply is the request type | RespFlag.
        private enum Request : UInt32
        {
            CheckConnection = 0,
            Version = 0x10000, StopJob, QueryJobs, GetTime, SetTime, ClearData, Restart,
            RoomId = 0x30000, UserIdList = 0x30002, UserVersion, UserInfo, AddUser, ModifyUser,
            DeleteUser, FaceVersion, AddFace, ModifyFace, DeleteFace, FaceData, UnlockDoor,
            ShowVerifyError, ResetState, Sleep, VerificationLogRange, VerificationLog,
            DeleteVerificationLog, PhotoLog, DeletePhotoLog, SystemLogRange, SystemLog,
            DeleteSystemLog, GetMasterPin, SetMasterPin,
            SetFaceCaptureMode = 0x30026, SetCardCaptureMode, SetPinInputMode, GetDeviceInfo,
            SetDeviceInfo, GetAutoChangeTime, SetAutoChangeTime, GetBellTime, SetBellTime,
            CameraLedOn, CameraLedOff, GetUserPhoto, SetUserPhoto, GetAccessTimezone,
            SetAccessTimezone,
            GetSerialNumber = 0x30040,
        }
        // What it sends by itself.
        private enum Notify : UInt32
        {
            Event = 0x38001,
            FaceCapture = 0x38020, CardCapture, PinCapture, VerificationLog, SystemLog, PinInputCancelled,
        }
        private const UInt32 RespFlag = 0x4000;
        private const UInt32 ErrorResponse = 2;

        // The error codes it answers with.
        public const Int32 VersionMismatch = 16;
        public const Int32 NoSuchJob = 17;

        private class Entry
        {
            public Int64 version;
            public byte[] data;
        }

        public int port;
        public SecureTransport transport;
        public String room_id = "Lobby";
        public String serial_number = "FT-000001";
        public List<Job> jobs = new List<Job>();
        public DateTime time = new DateTime(2026, 1, 1, 9, 0, 0);
        public CaptureMode face_capture_mode;
        public CaptureMode card_capture_mode;
        public CaptureMode pin_input_mode;
        // The door, display, LED and restart requests, in the order they came, such as
        // "UnlockDoor 5".
        public List<String> actions = new List<String>();

        private UInt32 version_number_;
        private String version_string_;
        private TcpListener listener_;
        private ManualResetEventSlim ready_ = new ManualResetEventSlim();
        private Object lock_ = new Object();
        private Int64 next_version_ = 1;
        private Int64 next_verification_log_ = 1;
        private Int64 next_system_log_ = 1;
        private Dictionary<Int64, Entry> users_ = new Dictionary<Int64, Entry>();
        private Dictionary<Int64, Entry> faces_ = new Dictionary<Int64, Entry>();
        private Dictionary<Int64, byte[]> photos_ = new Dictionary<Int64, byte[]>();
        private SortedDictionary<Int64, VerificationLog> verification_logs_ = new SortedDictionary<Int64, VerificationLog>();
        private Dictionary<Int64, byte[]> photo_logs_ = new Dictionary<Int64, byte[]>();
        private SortedDictionary<Int64, SystemLog> system_logs_ = new SortedDictionary<Int64, SystemLog>();
        private Dictionary<UInt32, byte[]> settings_ = new Dictionary<UInt32, byte[]>();
        private String master_pin_ = "";
        private byte[] time_sections_ = new byte[FaceAccessDevice.NumAttendanceTimeSections * 6];
        private byte[] timezones_ = new byte[FaceAccessDevice.NumberOfAccessTimezones * FaceAccessDevice.NumberOfAccessTimezoneDays * 7];
        private byte[] bells_ = new byte[4 + FaceAccessDevice.NumBells * 4];

        /// <summary>
        /// Listens on the loopback address and takes the first connection; the top bit of
        /// version_number set means 15-digit user ids (Int64), clear means 8-digit ones (Int32).
        /// </summary>
        public FaceTerminal(UInt32 version_number, String version_string)
        {
            version_number_ = version_number;
            version_string_ = version_string;
            listener_ = new TcpListener(IPAddress.Loopback, 0);
            listener_.Start();
            port = ((IPEndPoint)listener_.LocalEndpoint).Port;
            Thread thread = new Thread(accept);
            thread.IsBackground = true;
            thread.Start();
        }
        private void accept()
        {
            try
            {
                TcpClient client = listener_.AcceptTcpClient();
                listener_.Stop();
                transport = new SecureTransport(new TcpPort(client));
                transport.start();
            }
            catch (Exception e) when (e is SocketException || e is IOException || e is ObjectDisposedException)
            {
                Logger.write(LogLevel.Debug, "terminal : no connection: {0}", e.Message);
                return;
            }
            ready_.Set();
            transport.begin_accept_transaction(on_request);
        }
        public void Dispose()
        {
            listener_.Stop();
            if (transport != null)
                transport.Dispose();
        }

        /// <summary>
        /// A person at the terminal is verified: a verification log, and a photo log under the
        /// same id when photo is not null.
        /// </summary>
        public void verify(long? user, VerificationStatus status, byte[] photo)
        {
            VerificationLog log = new VerificationLog();
            lock (lock_)
            {
                log.id = next_verification_log_++;
                log.time = time;
                log.user = user;
                log.status = status;
                verification_logs_[log.id] = log;
                if (photo != null)
                    photo_logs_[log.id] = photo;
            }
            send_notify(Notify.VerificationLog, writer => writer.Write(log.id));
        }
        public void capture_face(byte[] data)
        {
            if (face_capture_mode != CaptureMode.Idle)
                send_notify(Notify.FaceCapture, writer => SerializeUtil.sm_write_binary(writer, data));
        }
        public void capture_card(byte[] data)
        {
            if (card_capture_mode != CaptureMode.Idle)
                send_notify(Notify.CardCapture, writer => SerializeUtil.sm_write_binary(writer, data));
        }
        public void enter_pin(String pin)
        {
            if (pin_input_mode != CaptureMode.Idle)
                send_notify(Notify.PinCapture, writer => SerializeUtil.sm_write_utf8(writer, pin));
        }
        public void cancel_pin()
        {
            send_notify(Notify.PinInputCancelled, writer => { });
        }
        public void approach()
        {
            send_notify(Notify.Event, writer => writer.Write(3));
        }

        private void send_notify(Notify type, Action<BinaryWriter> write)
        {
            ready_.Wait();
            MessageBuilder message = new MessageBuilder();
            message.type = (UInt32)type;
            write(message.writer);
            using (SecureTransaction transaction = transport.begin_transaction())
            {
                transaction.send(message);
            }
        }
        private void on_request(SecureTransport transport, SecureTransaction transaction, MessageParser message)
        {
            if (transaction == null)
                return;
            try
            {
                MessageBuilder reply = new MessageBuilder();
                reply.type = message.type | RespFlag;
                try
                {
                    lock (lock_)
                    {
                        answer((Request)message.type, message.reader, reply);
                    }
                }
                catch (DeviceException e)
                {
                    reply = new MessageBuilder();
                    reply.type = ErrorResponse;
                    reply.writer.Write(e.code);
                }
                try
                {
                    transaction.send(reply);
                }
                finally
                {
                    transaction.Dispose();
                }
            }
            finally
            {
                transport.begin_accept_transaction(on_request);
            }
        }
        private void answer(Request request, BinaryReader reader, MessageBuilder reply)
        {
            BinaryWriter writer = reply.writer;
            switch (request)
            {
            case Request.CheckConnection:
                reply.type = ErrorResponse;
                break;
            case Request.Version:
                writer.Write(version_number_);
                SerializeUtil.sm_write_utf16(writer, version_string_);
                break;
            case Request.StopJob:
                {
                    UInt32 id = reader.ReadUInt32();
                    if (jobs.RemoveAll(job => job.id == id) == 0)
                        throw new DeviceException(NoSuchJob);
                    break;
                }
            case Request.QueryJobs:
                writer.Write(jobs.Count);
                foreach (Job job in jobs)
                {
                    writer.Write(job.id);
                    SerializeUtil.sm_write_utf16(writer, job.name);
                }
                break;
            case Request.GetTime:
                SerializeUtil.sm_write_time32(writer, time);
                break;
            case Request.SetTime:
                time = SerializeUtil.sm_read_time32(reader);
                break;
            case Request.ClearData:
                users_.Clear();
                faces_.Clear();
                photos_.Clear();
                verification_logs_.Clear();
                photo_logs_.Clear();
                system_logs_.Clear();
                break;
            case Request.UnlockDoor:
            case Request.ShowVerifyError:
                actions.Add(reader.ReadByte() != 0 ? request + " " + reader.ReadInt32() : request.ToString());
                break;
            case Request.ResetState:
            case Request.Sleep:
            case Request.CameraLedOn:
            case Request.CameraLedOff:
            case Request.Restart:
                actions.Add(request.ToString());
                break;
            case Request.RoomId:
                SerializeUtil.sm_write_utf16(writer, room_id);
                break;
            case Request.GetSerialNumber:
                SerializeUtil.sm_write_utf8(writer, serial_number);
                break;
            case Request.UserIdList:
                writer.Write(users_.Count);
                foreach (var user in users_)
                {
                    write_id(writer, user.Key);
                    writer.Write(user.Value.version);
                }
                break;
            case Request.UserVersion:
                write_entry(writer, users_, read_id(reader), false);
                break;
            case Request.UserInfo:
                write_entry(writer, users_, read_id(reader), true);
                break;
            case Request.AddUser:
                store(reader, writer, users_, false, SystemLogType.UserAdded);
                break;
            case Request.ModifyUser:
                store(reader, writer, users_, true, SystemLogType.UserModified);
                break;
            case Request.DeleteUser:
                delete(reader, users_, SystemLogType.UserDeleted);
                break;
            case Request.FaceVersion:
                write_entry(writer, faces_, read_id(reader), false);
                break;
            case Request.FaceData:
                write_entry(writer, faces_, read_id(reader), true);
                break;
            case Request.AddFace:
                store(reader, writer, faces_, false, SystemLogType.FaceAdded);
                break;
            case Request.ModifyFace:
                store(reader, writer, faces_, true, SystemLogType.FaceModified);
                break;
            case Request.DeleteFace:
                delete(reader, faces_, SystemLogType.FaceDeleted);
                break;
            case Request.SetUserPhoto:
                photos_[read_id(reader)] = rest(reader);
                writer.Write((byte)1);
                break;
            case Request.GetUserPhoto:
                {
                    byte[] photo;
                    bool exists = photos_.TryGetValue(read_id(reader), out photo);
                    writer.Write((byte)(exists ? 1 : 0));
                    if (exists)
                        writer.Write(photo);
                    break;
                }
            case Request.VerificationLogRange:
                write_range(writer, verification_logs_.Keys);
                break;
            case Request.VerificationLog:
                {
                    List<Int64> ids = in_range(reader, verification_logs_.Keys);
                    writer.Write(ids.Count);
                    foreach (Int64 id in ids)
                    {
                        VerificationLog log = verification_logs_[id];
                        writer.Write(log.id);
                        SerializeUtil.sm_write_time32(writer, log.time);
                        writer.Write((byte)(log.user == null ? 0 : 1));
                        if (log.user != null)
                            write_id(writer, log.user.Value);
                        writer.Write((Int32)log.status);
                        writer.Write((byte)(photo_logs_.ContainsKey(log.id) ? 1 : 0));
                    }
                    break;
                }
            case Request.DeleteVerificationLog:
                foreach (Int64 id in in_range(reader, verification_logs_.Keys))
                    verification_logs_.Remove(id);
                break;
            case Request.PhotoLog:
                {
                    byte[] photo;
                    photo_logs_.TryGetValue(reader.ReadInt64(), out photo);
                    SerializeUtil.sm_write_binary(writer, photo);
                    break;
                }
            case Request.DeletePhotoLog:
                photo_logs_.Remove(reader.ReadInt64());
                break;
            case Request.SystemLogRange:
                write_range(writer, system_logs_.Keys);
                break;
            case Request.SystemLog:
                {
                    List<Int64> ids = in_range(reader, system_logs_.Keys);
                    writer.Write(ids.Count);
                    foreach (Int64 id in ids)
                    {
                        SystemLog log = system_logs_[id];
                        writer.Write(log.id);
                        SerializeUtil.sm_write_time32(writer, log.time);
                        writer.Write((Int32)log.type);
                        writer.Write(log.param1);
                    }
                    break;
                }
            case Request.DeleteSystemLog:
                foreach (Int64 id in in_range(reader, system_logs_.Keys))
                    system_logs_.Remove(id);
                break;
            case Request.GetMasterPin:
                SerializeUtil.sm_write_utf16(writer, master_pin_);
                break;
            case Request.SetMasterPin:
                master_pin_ = SerializeUtil.sm_read_utf16(reader);
                break;
            case Request.SetFaceCaptureMode:
                face_capture_mode = (CaptureMode)reader.ReadByte();
                break;
            case Request.SetCardCaptureMode:
                card_capture_mode = (CaptureMode)reader.ReadByte();
                break;
            case Request.SetPinInputMode:
                pin_input_mode = (CaptureMode)reader.ReadByte();
                break;
            case Request.GetDeviceInfo:
                {
                    // Unset: zero, or an email of length 0.
                    byte[] value;
                    writer.Write(settings_.TryGetValue(reader.ReadUInt32(), out value) ? value : new byte[4]);
                    break;
                }
            case Request.SetDeviceInfo:
                settings_[reader.ReadUInt32()] = rest(reader);
                break;
            case Request.GetAutoChangeTime:
                writer.Write(time_sections_);
                break;
            case Request.SetAutoChangeTime:
                time_sections_ = rest(reader);
                break;
            case Request.GetAccessTimezone:
                writer.Write(timezones_);
                break;
            case Request.SetAccessTimezone:
                timezones_ = rest(reader);
                break;
            case Request.GetBellTime:
                writer.Write(bells_);
                break;
            case Request.SetBellTime:
                bells_ = rest(reader);
                break;
            default:
                throw new DeviceException(DeviceException.InvalidCommand);
            }
        }

        private bool long_ids { get { return (version_number_ & 0x80000000) != 0; } }
        private Int64 read_id(BinaryReader reader)
        {
            return long_ids ? reader.ReadInt64() : reader.ReadInt32();
        }
        private void write_id(BinaryWriter writer, Int64 id)
        {
            if (long_ids)
                writer.Write(id);
            else
                writer.Write((Int32)id);
        }
        private static byte[] rest(BinaryReader reader)
        {
            return reader.ReadBytes((int)(reader.BaseStream.Length - reader.BaseStream.Position));
        }
        private static void write_entry(BinaryWriter writer, Dictionary<Int64, Entry> entries, Int64 id, bool with_data)
        {
            Entry entry;
            if (!entries.TryGetValue(id, out entry))
            {
                writer.Write((byte)0);
                return;
            }
            writer.Write((byte)1);
            writer.Write(entry.version);
            if (with_data)
                writer.Write(entry.data);
        }
        private static void check_version(Dictionary<Int64, Entry> entries, Int64 id, Int64 version)
        {
            Entry entry;
            if (!entries.TryGetValue(id, out entry) || entry.version != version)
                throw new DeviceException(VersionMismatch);
        }
        // Adds, or modifies after checking the version sent; the fields are kept as they were
        // sent and the new version is the answer.
        private void store(BinaryReader reader, BinaryWriter writer, Dictionary<Int64, Entry> entries,
                           bool modify, SystemLogType log_type)
        {
            Int64 id = read_id(reader);
            if (modify)
                check_version(entries, id, reader.ReadInt64());
            Entry entry = new Entry();
            entry.version = next_version_++;
            entry.data = rest(reader);
            entries[id] = entry;
            writer.Write(entry.version);
            system_log(log_type, id);
        }
        private void delete(BinaryReader reader, Dictionary<Int64, Entry> entries, SystemLogType log_type)
        {
            Int64 id = read_id(reader);
            check_version(entries, id, reader.ReadInt64());
            entries.Remove(id);
            system_log(log_type, id);
        }
        private void system_log(SystemLogType type, Int64 param1)
        {
            SystemLog log = new SystemLog();
            log.id = next_system_log_++;
            log.time = time;
            log.type = type;
            log.param1 = param1;
            system_logs_[log.id] = log;
            send_notify(Notify.SystemLog, writer => writer.Write(log.id));
        }
        private static void write_range(BinaryWriter writer, IEnumerable<Int64> ids)
        {
            writer.Write(ids.DefaultIfEmpty().Min());
            writer.Write(ids.DefaultIfEmpty().Max());
        }
        // The stored ids from start to end, both included.
        private static List<Int64> in_range(BinaryReader reader, IEnumerable<Int64> ids)
        {
            Int64 start = reader.ReadInt64();
            Int64 end = reader.ReadInt64();
            return ids.Where(id => id >= start && id <= end).ToList();
        }
    }
}
