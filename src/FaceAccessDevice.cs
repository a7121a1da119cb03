/*
 * Wraps a connection to a face-recognition access-control device in typed calls and events. Each
 * public request method builds a MessageBuilder with a request type code and a little-endian
 * payload, then sends it through DeviceUtil.communicate and reads the matching response fields
 * from the returned reader. Methods that carry a user id first call check_firmware_type, which
 * runs get_version once, so fw_type_ and verInfo_ are set before the id width and the user-record
 * layout are chosen. Messages that the device sends on its own arrive in on_remote_transaction,
 * which replies or disposes the transaction, passes the decoded payload to the subscribed event
 * delegates, and then waits for the next incoming transaction.
 */
namespace Selnenia.Device.FaceAccess
{
    using Selnenia.Device.Connection;
    using Selnenia.Device.Common;
    using Selnenia.Device.Util;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// One instance owns one SecureTransport. Requests are plain synchronous request/response round
    /// trips. Incoming notifications run on whatever thread the transport uses to call
    /// on_remote_transaction.
    /// </summary>
    public class FaceAccessDevice : IDisposable
    {
        /// <summary>
        /// Does the actual send-and-wait for every request. The generic commands near the end of
        /// the class (ping, time, jobs, restart) are forwarded to it directly.
        /// </summary>
        private DeviceUtil util_ = new DeviceUtil();
        /// <summary>
        /// Stays Unknown until get_version has decoded the top bit of the version number. After
        /// that it decides whether user ids go on the wire as Int32 or Int64.
        /// </summary>
        private FirmwareType fw_type_ = FirmwareType.Unknown;
        /// <summary>
        /// Lazily runs get_version the first time an id-bearing request needs the firmware type.
        /// Later calls cost nothing because fw_type_ is no longer Unknown. Calling get_version
        /// explicitly beforehand has the same effect.
        /// </summary>
        private void check_firmware_type()
        {
            if (fw_type_ == FirmwareType.Unknown)
            {
                get_version();
            }
        }

        // enum MessageType
        private const UInt32 MsgBase = 0x30000;
        /// <summary>
        /// Each message code below is a command number ORed with one of these flags. For example,
        /// AddUserRequest is 0x30005 | 0x0000 = 0x30005 and AddUserResponse is 0x30005 | 0x4000 =
        /// 0x34005. communicate is given the response code it should expect back.
        /// </summary>
        private const UInt32 ReqFlag = 0x0000;
        private const UInt32 RespFlag = 0x4000;
        /// <summary>
        /// The notification flag marks codes that only arrive from the device, through
        /// on_remote_transaction, and never as replies to a request.
        /// </summary>
        private const UInt32 NotifFlag = 0x8000;
        /// <summary>
        /// A request and its response share the low command bits. Adding a new command therefore
        /// means defining both codes from the same command number.
        /// </summary>
        private const UInt32 RoomIdRequest = 0x30000 | ReqFlag;
        private const UInt32 RoomIdResponse = 0x30000 | RespFlag;
        private const UInt32 EventNotify = 0x30001 | NotifFlag;
        private const UInt32 UserIdListRequest = 0x30002 | ReqFlag;
        private const UInt32 UserIdListResponse = 0x30002 | RespFlag;
        private const UInt32 UserVersionRequest = 0x30003 | ReqFlag;
        private const UInt32 UserVersionResponse = 0x30003 | RespFlag;
        private const UInt32 UserInfoRequest = 0x30004 | ReqFlag;
        private const UInt32 UserInfoResponse = 0x30004 | RespFlag;
        private const UInt32 AddUserRequest = 0x30005 | ReqFlag;
        private const UInt32 AddUserResponse = 0x30005 | RespFlag;
        private const UInt32 ModifyUserRequest = 0x30006 | ReqFlag;
        private const UInt32 ModifyUserResponse = 0x30006 | RespFlag;
        private const UInt32 DeleteUserRequest = 0x30007 | ReqFlag;
        private const UInt32 DeleteUserResponse = 0x30007 | RespFlag;
        private const UInt32 FaceVersionRequest = 0x30008 | ReqFlag;
        private const UInt32 FaceVersionResponse = 0x30008 | RespFlag;
        private const UInt32 AddFaceRequest = 0x30009 | ReqFlag;
        private const UInt32 AddFaceResponse = 0x30009 | RespFlag;
        private const UInt32 ModifyFaceRequest = 0x3000A | ReqFlag;
        private const UInt32 ModifyFaceResponse = 0x3000A | RespFlag;
        private const UInt32 DeleteFaceRequest = 0x3000B | ReqFlag;
        private const UInt32 DeleteFaceResponse = 0x3000B | RespFlag;
        private const UInt32 FaceDataRequest = 0x3000C | ReqFlag;
        private const UInt32 FaceDataResponse = 0x3000C | RespFlag;
        private const UInt32 UnlockDoorRequest = 0x3000D | ReqFlag;
        private const UInt32 UnlockDoorResponse = 0x3000D | RespFlag;
        private const UInt32 ShowVerifyErrorRequest = 0x3000E | ReqFlag;
        private const UInt32 ShowVerifyErrorResponse = 0x3000E | RespFlag;
        private const UInt32 ResetStateRequest = 0x3000F | ReqFlag;
        private const UInt32 ResetStateResponse = 0x3000F | RespFlag;
        private const UInt32 SleepRequest = 0x30010 | ReqFlag;
        private const UInt32 SleepResponse = 0x30010 | RespFlag;
        private const UInt32 VerificationLogRangeRequest = 0x30011 | ReqFlag;
        private const UInt32 VerificationLogRangeResponse = 0x30011 | RespFlag;
        private const UInt32 VerificationLogRequest = 0x30012 | ReqFlag;
        private const UInt32 VerificationLogResponse = 0x30012 | RespFlag;
        private const UInt32 DeleteVerificationLogRequest = 0x30013 | ReqFlag;
        private const UInt32 DeleteVerificationLogResponse = 0x30013 | RespFlag;
        private const UInt32 PhotoLogRequest = 0x30014 | ReqFlag;
        private const UInt32 PhotoLogResponse = 0x30014 | RespFlag;
        private const UInt32 DeletePhotoLogRequest = 0x30015 | ReqFlag;
        private const UInt32 DeletePhotoLogResponse = 0x30015 | RespFlag;
        private const UInt32 SystemLogRangeRequest = 0x30016 | ReqFlag;
        private const UInt32 SystemLogRangeResponse = 0x30016 | RespFlag;
        private const UInt32 SystemLogRequest = 0x30017 | ReqFlag;
        private const UInt32 SystemLogResponse = 0x30017 | RespFlag;
        private const UInt32 DeleteSystemLogRequest = 0x30018 | ReqFlag;
        private const UInt32 DeleteSystemLogResponse = 0x30018 | RespFlag;
        private const UInt32 GetMasterPinRequest = 0x30019 | ReqFlag;
        private const UInt32 GetMasterPinResponse = 0x30019 | RespFlag;
        private const UInt32 SetMasterPinRequest = 0x3001A | ReqFlag;
        private const UInt32 SetMasterPinResponse = 0x3001A | RespFlag;
        private const UInt32 SetAllowShutdownRequest = 0x3001B | ReqFlag;
        private const UInt32 SetAllowShutdownResponse = 0x3001B | RespFlag;
        private const UInt32 GetSyncPeriodRequest = 0x3001C | ReqFlag;
        private const UInt32 GetSyncPeriodResponse = 0x3001C | RespFlag;
        private const UInt32 SetSyncPeriodRequest = 0x3001D | ReqFlag;
        private const UInt32 SetSyncPeriodResponse = 0x3001D | RespFlag;
        private const UInt32 GetVoltageRequest = 0x3001E | ReqFlag;
        private const UInt32 GetVoltageResponse = 0x3001E | RespFlag;
        /// <summary>
        /// These notification codes, together with EventNotify, are the values matched in the
        /// on_remote_transaction switch. A new notification needs both a constant here and a case
        /// there.
        /// </summary>
        private const UInt32 FaceCaptureNotify = 0x30020 | NotifFlag;
        private const UInt32 CardCaptureNotify = 0x30021 | NotifFlag;
        private const UInt32 PinCaptureNotify = 0x30022 | NotifFlag;
        private const UInt32 VerificationLogNotify = 0x30023 | NotifFlag;
        private const UInt32 SystemLogNotify = 0x30024 | NotifFlag;
        private const UInt32 PinInputCancelledNotify = 0x30025 | NotifFlag;
        private const UInt32 SetFaceCaptureModeRequest = 0x30026 | ReqFlag;
        private const UInt32 SetFaceCaptureModeResponse = 0x30026 | RespFlag;
        private const UInt32 SetCardCaptureModeRequest = 0x30027 | ReqFlag;
        private const UInt32 SetCardCaptureModeResponse = 0x30027 | RespFlag;
        private const UInt32 SetPinInputModeRequest = 0x30028 | ReqFlag;
        private const UInt32 SetPinInputModeResponse = 0x30028 | RespFlag;
        private const UInt32 GetDeviceInfoRequest = 0x30029 | ReqFlag;
        private const UInt32 GetDeviceInfoResponse = 0x30029 | RespFlag;
        private const UInt32 SetDeviceInfoRequest = 0x3002A | ReqFlag;
        private const UInt32 SetDeviceInfoResponse = 0x3002A | RespFlag;
        private const UInt32 GetAutoChangeTimeRequest = 0x3002B | ReqFlag;
        private const UInt32 GetAutoChangeTimeResponse = 0x3002B | RespFlag;
        private const UInt32 SetAutoChangeTimeRequest = 0x3002C | ReqFlag;
        private const UInt32 SetAutoChangeTimeResponse = 0x3002C | RespFlag;
        private const UInt32 GetBellTimeRequest = 0x3002D | ReqFlag;
        private const UInt32 GetBellTimeResponse = 0x3002D | RespFlag;
        private const UInt32 SetBellTimeRequest = 0x3002E | ReqFlag;
        private const UInt32 SetBellTimeResponse = 0x3002E | RespFlag;
        private const UInt32 CameraLedOnRequest = 0x3002F | ReqFlag;
        private const UInt32 CameraLedOnResponse = 0x3002F | RespFlag;
        private const UInt32 CameraLedOffRequest = 0x30030 | ReqFlag;
        private const UInt32 CameraLedOffResponse = 0x30030 | RespFlag;
        private const UInt32 GetUserPhotoRequest = 0x30031 | ReqFlag;
        private const UInt32 GetUserPhotoResponse = 0x30031 | RespFlag;
        private const UInt32 SetUserPhotoRequest = 0x30032 | ReqFlag;
        private const UInt32 SetUserPhotoResponse = 0x30032 | RespFlag;
        private const UInt32 GetAccessTimezoneRequest = 0x30033 | ReqFlag;
        private const UInt32 GetAccessTimezoneResponse = 0x30033 | RespFlag;
        private const UInt32 SetAccessTimezoneRequest = 0x30034 | ReqFlag;
        private const UInt32 SetAccessTimezoneResponse = 0x30034 | RespFlag;
        /// <summary>
        /// The serial-number command sits at 0x30040, outside the consecutive range used above. It
        /// is only used by the unique_serial_number property.
        /// </summary>
        private const UInt32 GetSerialNumberRequest = 0x30040 | ReqFlag;
        private const UInt32 GetSerialNumberResponse = 0x30040 | RespFlag;

        // enum DeviceInfo
        private const UInt32 DeviceInfo_Language = 0;
        /// <summary>
        /// The keys in this group, starting with Language at 0, are written as the first UInt32 of
        /// GetDeviceInfo and SetDeviceInfo requests. They select which setting the single
        /// device-info command reads or writes.
        /// </summary>
        private const UInt32 DeviceInfo_SoundVolume = 1;
        private const UInt32 DeviceInfo_VerifyMode = 2;
        private const UInt32 DeviceInfo_PhotoSetting = 3;
        private const UInt32 DeviceInfo_AutoSleep = 4;
        private const UInt32 DeviceInfo_TimeLogWarning = 5;
        private const UInt32 DeviceInfo_SysLogWarning = 6;
        private const UInt32 DeviceInfo_ReverifyTime = 7;
        private const UInt32 DeviceInfo_DoorOpenTime = 8;
        private const UInt32 DeviceInfo_DoorOpenTimeout = 9;
        private const UInt32 DeviceInfo_DoorSensorType = 10;
        private const UInt32 DeviceInfo_WatchTamper = 11;
        private const UInt32 DeviceInfo_WiegandType = 12;
        private const UInt32 DeviceInfo_ManagerEmail = 13;
        private const UInt32 DeviceInfo_DeviceEmail = 14;

        // enum CredentialType
        private const Byte Credential_Face = 0;
        private const Byte Credential_Card = 1;
        private const Byte Credential_Pin = 2;

        /// <summary>
        /// A static name that callers can use to identify this device class. It does not depend on
        /// any connection.
        /// </summary>
        public static string device_type { get { return "FaceAccess"; } }
        /// <summary>
        /// Stores the transport without starting it. start must be called before the device's own
        /// notifications are accepted. name_ comes from the transport's remote endpoint and
        /// prefixes every log line.
        /// </summary>
        public FaceAccessDevice(SecureTransport transport)
        {
            name_ = transport.port.RemoteEndPoint;
            transport_ = transport;
        }
        /// <summary>
        /// These getters expose cached state only. fw_type and VerInfo stay Unknown and null until
        /// get_version has run, either directly or through check_firmware_type.
        /// </summary>
        public SecureTransport transport { get { return transport_; } }
        public FirmwareType fw_type { get { return fw_type_; } }
        public VersionInfo VerInfo { get { return verInfo_; } }
        /// <summary>
        /// Keeps PINs out of the logs. Any non-empty value becomes "****", so the log only shows
        /// whether a PIN was present. Null or empty becomes "".
        /// </summary>
        private static string mask_secret(String value)
        {
            return string.IsNullOrEmpty(value) ? "" : "****";
        }
        /// <summary>
        /// The transport is started before the first begin_accept_transaction, so the accept loop
        /// only runs on a live transport. on_remote_transaction re-arms the accept itself after
        /// each message.
        /// </summary>
        public void start()
        {
            Logger.write(LogLevel.Info, "{0} : starting transport.", name_);
            transport_.start();
            transport_.begin_accept_transaction(on_remote_transaction);
        }
        /// <summary>
        /// The request has no payload. The response body is one UTF-16 string read by
        /// sm_read_utf16.
        /// </summary>
        public string get_room_id()
        {
            Logger.write(LogLevel.Debug, "{0} : get_room_id", name_);

            MessageBuilder message = new MessageBuilder();
            message.type = RoomIdRequest;
            BinaryReader reader = util_.communicate(transport_, message, RoomIdResponse).reader;
            return SerializeUtil.sm_read_utf16(reader);
        }
        /// <summary>
        /// Fetches the id and version of every user in one round trip. Each user's record can then
        /// be compared by version without downloading it.
        /// </summary>
        public UserVersion[] get_all_user_version()
        {
            Logger.write(LogLevel.Debug, "{0} : get_all_user_version", name_);

            MessageBuilder message = new MessageBuilder();

            message.type = UserIdListRequest;
            // Must come before the response is parsed, because the width of each id in the list
            // depends on fw_type_.
            check_firmware_type();

            BinaryReader reader = util_.communicate(transport_, message, UserIdListResponse).reader;
            // The list starts with an Int32 count. Each entry is then an id (Int32 on 8-digit
            // firmware, Int64 otherwise) followed by an Int64 version. With a count of 2 on
            // 8-digit firmware, 2 × (4 + 8) = 24 bytes follow the count.
            UserVersion[] result = new UserVersion[reader.ReadInt32()];
            for (int i = 0; i < result.Length; ++i)
            {
                UserVersion o = new UserVersion();
                // The 8-digit format's Int32 id is widened into the same long field, so callers
                // see one type for both firmware kinds.
                if (fw_type_ == FirmwareType.UserId_8Digit)
                    o.id = reader.ReadInt32();
                else
                    o.id = reader.ReadInt64();
                o.version = reader.ReadInt64();
                result[i] = o;
                Logger.write(LogLevel.Verbose, "    [{0}] : {1} {2}", i, o.id, o.version);
            }
            return result;
        }
        /// <summary>
        /// Returns null when the device reports no such user, so callers can tell "absent" from
        /// "present with version". The id in the result is the caller's argument, not a value read
        /// back from the device.
        /// </summary>
        public UserVersion get_user_version(long id)
        {
            Logger.write(LogLevel.Debug, "{0} : get_user_version({1})", name_, id);

            MessageBuilder message = new MessageBuilder();

            // Sets fw_type_ before the id is written, because the id's width on the wire depends
            // on it.
            check_firmware_type();
            message.type = UserVersionRequest;
            // On 8-digit firmware the id is cast to int, so only the low 32 bits of the long are
            // sent. Callers must keep ids in Int32 range for that firmware.
            if (fw_type_ == FirmwareType.UserId_8Digit)
                message.writer.Write((int)id);
            else
                message.writer.Write(id);

            BinaryReader reader = util_.communicate(transport_, message, UserVersionResponse).reader;
            // The first response byte is an existence flag. The version follows only when it is
            // non-zero.
            byte exists = reader.ReadByte();

            if (exists == 0)
            {
                return null; // not exists
            }

            UserVersion result = new UserVersion();

            result.id = id;
            result.version = reader.ReadInt64();

            Logger.write(LogLevel.Verbose, "    version : {0}", result.version);

            return result;
        }
        
        /// <summary>
        /// Decides whether user records carry the five timezone bytes and the access_notice byte.
        /// Firmware 2.1.5200 or later, or any 2.2+ or 3+, qualifies. For example, "2.1.5199" gives
        /// false, "2.1.5200" gives true, "2.0.9999" gives false, "3.0.0" gives true and "1.9.9999"
        /// gives false. VerInfo must already be loaded by get_version.
        /// </summary>
        public bool check_version_with_timezone()
        {
            string s = VerInfo.version_string;
            string[] ss = s.Split('.');
            int major = 0;
            int minor = 0;
            int trivial = 0;
            // A version string with fewer than three dot-separated parts leaves all three numbers
            // at 0. That falls through to false, the shorter record layout.
            if (ss.Length > 2)
            {
                major = int.Parse(ss[0]);
                minor = int.Parse(ss[1]);
                trivial = int.Parse(ss[2]);
            }

            // With major exactly 2, the minor is checked first. Minor 0 is too old, minor above 1
            // is new enough, and only minor 1 needs the third component compared against 5200.
            if (major >= 2)
            {
                if (major > 2) return true;
                if (minor > 1) return true;
                if (minor < 1) return false;
                if (trivial >= 5200) return true;
                else return false;
            }
            else
            {
                return false;
            }
        }
        
        /// <summary>
        /// Parses the body of a user record that follows the id and version. The field order must
        /// mirror write_user_info exactly, and the two optional timezone blocks depend on the
        /// firmware version. Reading with the wrong layout would misalign every later field.
        /// </summary>
        private void read_user_info(BinaryReader reader, UserInfo res)
        {
            // Computed once per record so that both optional blocks below use the same decision.
            bool with_timezone = check_version_with_timezone();
            res.name = SerializeUtil.sm_read_utf16(reader);
            // Each optional field is preceded by a presence byte. A zero byte means the value is
            // absent and nothing else is read for that field.
            if (reader.ReadByte() != 0)
                res.valid_from = SerializeUtil.sm_read_time32(reader);
            else
                res.valid_from = null;
            if (reader.ReadByte() != 0)
                res.valid_until = SerializeUtil.sm_read_time32(reader);
            else
                res.valid_until = null;

            // Five per-user timezone slots, one byte each. They are present only on firmware that
            // check_version_with_timezone accepts.
            if (with_timezone)
            {
                res.timezone1 = reader.ReadByte();
                // A zero from the device is stored as 1. A user record read back therefore never
                // shows timezone 0, even if the device holds 0 in that slot.
                if (res.timezone1 == 0) res.timezone1 = 1;
                res.timezone2 = reader.ReadByte();
                if (res.timezone2 == 0) res.timezone2 = 1;
                res.timezone3 = reader.ReadByte();
                if (res.timezone3 == 0) res.timezone3 = 1;
                res.timezone4 = reader.ReadByte();
                if (res.timezone4 == 0) res.timezone4 = 1;
                res.timezone5 = reader.ReadByte();
                if (res.timezone5 == 0) res.timezone5 = 1;
            }

            // The card id is an Int64 behind its own presence byte. Absent becomes null, not 0.
            if (reader.ReadByte() != 0)
                res.card_id = reader.ReadInt64();
            else
                res.card_id = null;
            // The PIN is read with the UTF-8 string reader, unlike the name, which uses UTF-16.
            if (reader.ReadByte() == 0) res.pin = null;
            else res.pin = SerializeUtil.sm_read_utf8(reader);

            if (with_timezone)
            {
                // Only a byte equal to exactly 1 counts as true. Any other value, including 2,
                // reads as false.
                res.access_notice = reader.ReadByte() == 1;
            }
        }
        /// <summary>
        /// Serialises a user record in the same field order read_user_info parses. It consults the
        /// firmware version, so it only works after get_version has loaded VerInfo, which the
        /// callers ensure through check_firmware_type.
        /// </summary>
        private void write_user_info(BinaryWriter writer, UserInfo o)
        {
            // The timezone and access_notice blocks are written only when the firmware accepts
            // them. On older firmware the timezone values set on the UserInfo are silently
            // dropped.
            bool with_timezone = check_version_with_timezone();

            SerializeUtil.sm_write_utf16(writer, o.name);
            if (o.valid_from != null)
            {
                writer.Write((byte)1);
                SerializeUtil.sm_write_time32(writer, o.valid_from.Value);
            }
            else
            {
                writer.Write((byte)0);
            }
            if (o.valid_until != null)
            {
                writer.Write((byte)1);
                SerializeUtil.sm_write_time32(writer, o.valid_until.Value);
            }
            else
            {
                writer.Write((byte)0);
            }


            // The timezones are written as stored, with no mapping of 0 to 1 as on the read side.
            // Whether each Write emits one byte depends on the declared type of the UserInfo
            // fields.
            if (with_timezone)
            {
                writer.Write(o.timezone1);
                writer.Write(o.timezone2);
                writer.Write(o.timezone3);
                writer.Write(o.timezone4);
                writer.Write(o.timezone5);
            }


            if (o.card_id != null)
            {
                writer.Write((byte)1);
                writer.Write(o.card_id.Value);
            }
            else
            {
                writer.Write((byte)0);
            }
            // An empty PIN is sent as absent, the same as null. A user saved with "" reads back
            // with pin null.
            if (string.IsNullOrEmpty(o.pin))
            {
                writer.Write((byte)0);
            }
            else
            {
                writer.Write((byte)1);
                SerializeUtil.sm_write_utf8(writer, o.pin);
            }

            // Written as a single byte, 1 or 0, matching the "== 1" test in read_user_info.
            if (with_timezone)
            {
                writer.Write((byte)(o.access_notice ? 1 : 0));
            }
        }
        /// <summary>
        /// Reads one full user record, or returns null if the existence byte is 0. The response is
        /// the existence byte, the Int64 version, then the record body in the layout read_user_info
        /// expects.
        /// </summary>
        public UserInfo get_user(long id)
        {
            Logger.write(LogLevel.Debug, "{0} : get_user({1})", name_, id);

            MessageBuilder message = new MessageBuilder();

            // The check must run before read_user_info, which relies on VerInfo being loaded.
            check_firmware_type();
            message.type = UserInfoRequest;
            if (fw_type_ == FirmwareType.UserId_8Digit)
                message.writer.Write((int)id);
            else
                message.writer.Write(id);

            BinaryReader reader = util_.communicate(transport_, message, UserInfoResponse).reader;
            byte exists = reader.ReadByte();

            if (exists == 0)
            {
                return null; // not exists
            }

            UserInfo result = new UserInfo();

            result.id = id;
            result.version = reader.ReadInt64();
            read_user_info(reader, result);

            Logger.write(LogLevel.Verbose, "    name\t\t\t: {0}", result.name);
            Logger.write(LogLevel.Verbose, "    card\t\t\t: {0}", result.card_id);
            // The PIN is the only field masked in the verbose dump.
            Logger.write(LogLevel.Verbose, "    pin\t\t\t\t: {0}", mask_secret(result.pin));
            Logger.write(LogLevel.Verbose, "    valid_from\t\t: {0}", result.valid_from);
            Logger.write(LogLevel.Verbose, "    valid_until\t\t: {0}", result.valid_until);
            Logger.write(LogLevel.Verbose, "    timezone1\t\t: {0}", result.timezone1);
            Logger.write(LogLevel.Verbose, "    timezone2\t\t: {0}", result.timezone2);
            Logger.write(LogLevel.Verbose, "    timezone3\t\t: {0}", result.timezone3);
            Logger.write(LogLevel.Verbose, "    timezone4\t\t: {0}", result.timezone4);
            Logger.write(LogLevel.Verbose, "    timezone5\t\t: {0}", result.timezone5);
            Logger.write(LogLevel.Verbose, "    access_notice\t: {0}", result.access_notice);
            Logger.write(LogLevel.Verbose, "    version\t\t\t: {0}", result.version);

            return result;
        }
        /// <summary>
        /// Creates a user and returns the version the device assigned. Callers need that version
        /// for later modify_user and delete_user calls. The request is the id, at the firmware's
        /// width, followed directly by the record body, with no version.
        /// </summary>
        public Int64 add_user(UserInfo user)
        {
            Logger.write(LogLevel.Debug, "{0} : add_user({1})", name_, user.id);
            Logger.write(LogLevel.Verbose, "    name\t\t\t: {0}", user.name);
            Logger.write(LogLevel.Verbose, "    timezone1\t\t: {0}", user.timezone1);
            Logger.write(LogLevel.Verbose, "    timezone2\t\t: {0}", user.timezone2);
            Logger.write(LogLevel.Verbose, "    timezone3\t\t: {0}", user.timezone3);
            Logger.write(LogLevel.Verbose, "    timezone4\t\t: {0}", user.timezone4);
            Logger.write(LogLevel.Verbose, "    timezone5\t\t: {0}", user.timezone5);
            Logger.write(LogLevel.Verbose, "    access_notice\t: {0}", user.access_notice);
            Logger.write(LogLevel.Verbose, "    card\t\t\t: {0}", user.card_id);
            Logger.write(LogLevel.Verbose, "    pin\t\t\t\t: {0}", mask_secret(user.pin));
            Logger.write(LogLevel.Verbose, "    valid_from\t\t: {0}", user.valid_from);
            Logger.write(LogLevel.Verbose, "    valid_until\t\t: {0}", user.valid_until);

            MessageBuilder message = new MessageBuilder();

            // Must run before write_user_info, which also reads VerInfo to choose the record
            // layout.
            check_firmware_type();
            message.type = AddUserRequest;
            if (fw_type_ == FirmwareType.UserId_8Digit)
                message.writer.Write((int)user.id);
            else
                message.writer.Write(user.id);
            write_user_info(message.writer, user);

            BinaryReader reader = util_.communicate(transport_, message, AddUserResponse).reader;
            // The response body is just the new Int64 version.
            long version = reader.ReadInt64();

            Logger.write(LogLevel.Verbose, "    version     : {0}", version);

            return version;
        }
        /// <summary>
        /// Updates a user and returns the new version. The request carries the caller's current
        /// version between the id and the body, so user.version must hold the value from the latest
        /// get_user, add_user or modify_user.
        /// </summary>
        public Int64 modify_user(UserInfo user)
        {
            Logger.write(LogLevel.Debug, "{0} : modify_user({1})", name_, user.id);
            Logger.write(LogLevel.Verbose, "    name\t\t\t: {0}", user.name);
            Logger.write(LogLevel.Verbose, "    card\t\t\t: {0}", user.card_id);
            Logger.write(LogLevel.Verbose, "    pin\t\t\t\t: {0}", mask_secret(user.pin));
            Logger.write(LogLevel.Verbose, "    valid_from\t\t: {0}", user.valid_from);
            Logger.write(LogLevel.Verbose, "    valid_until\t\t: {0}", user.valid_until);
            Logger.write(LogLevel.Verbose, "    timezone1\t\t: {0}", user.timezone1);
            Logger.write(LogLevel.Verbose, "    timezone2\t\t: {0}", user.timezone2);
            Logger.write(LogLevel.Verbose, "    timezone3\t\t: {0}", user.timezone3);
            Logger.write(LogLevel.Verbose, "    timezone4\t\t: {0}", user.timezone4);
            Logger.write(LogLevel.Verbose, "    timezone5\t\t: {0}", user.timezone5);
            Logger.write(LogLevel.Verbose, "    access_notice\t: {0}", user.access_notice);
            Logger.write(LogLevel.Verbose, "    version\t\t\t: {0}", user.version);

            MessageBuilder message = new MessageBuilder();

            check_firmware_type();
            message.type = ModifyUserRequest;
            if (fw_type_ == FirmwareType.UserId_8Digit)
                message.writer.Write((int)user.id);
            else
                message.writer.Write(user.id);
            // This version is part of the request, so a stale one makes the device process a
            // different request than the caller intended.
            message.writer.Write(user.version);
            write_user_info(message.writer, user);

            BinaryReader reader = util_.communicate(transport_, message, ModifyUserResponse).reader;
            long version = reader.ReadInt64();

            Logger.write(LogLevel.Verbose, "    new_version : {0}", version);

            return version;
        }
        /// <summary>
        /// Takes a UserVersion, so the stored version travels with the delete request. A null
        /// argument returns without contacting the device.
        /// </summary>
        public void delete_user(UserVersion user)
        {
            if (user == null) return;

            Logger.write(LogLevel.Debug, "{0} : delete_user({1})", name_, user.id);

            MessageBuilder message = new MessageBuilder();

            check_firmware_type();
            message.type = DeleteUserRequest;
            if (fw_type_ == FirmwareType.UserId_8Digit)
                message.writer.Write((int)user.id);
            else
                message.writer.Write(user.id);
            // The response has no body, and communicate's result is discarded.
            message.writer.Write(user.version);

            util_.communicate(transport_, message, DeleteUserResponse);
        }
        /// <summary>
        /// Same exists-byte pattern as get_user_version, but for the stored face template. The id
        /// is echoed from the argument.
        /// </summary>
        public FaceVersion get_face_version(Int64 id)
        {
            Logger.write(LogLevel.Debug, "{0} : get_face_version({1})", name_, id);

            MessageBuilder message = new MessageBuilder();

            check_firmware_type();
            message.type = FaceVersionRequest;
            if (fw_type_ == FirmwareType.UserId_8Digit)
                message.writer.Write((int)id);
            else
                message.writer.Write(id);

            BinaryReader reader = util_.communicate(transport_, message, FaceVersionResponse).reader;
            byte exists = reader.ReadByte();

            if (exists == 0)
            {
                return null; // not exists
            }

            FaceVersion result = new FaceVersion();

            result.id = id;
            result.version = reader.ReadInt64();

            Logger.write(LogLevel.Verbose, "    version     : {0}", result.version);

            return result;
        }
        /// <summary>
        /// Downloads the face data itself. After the existence byte come the Int64 version and a
        /// length-prefixed binary blob read by sm_read_binary.
        /// </summary>
        public FaceData get_face(Int64 id)
        {
            Logger.write(LogLevel.Debug, "{0} : get_face({1})", name_, id);

            MessageBuilder message = new MessageBuilder();

            check_firmware_type();
            message.type = FaceDataRequest;
            if (fw_type_ == FirmwareType.UserId_8Digit)
                message.writer.Write((int)id);
            else
                message.writer.Write(id);

            BinaryReader reader = util_.communicate(transport_, message, FaceDataResponse).reader;
            byte exists = reader.ReadByte();

            if (exists == 0)
            {
                return null; // not exists
            }

            FaceData result = new FaceData();

            result.id = id;
            result.version = reader.ReadInt64();
            // result.data.Length is logged right below, so the result is expected to be a non-null
            // array here.
            result.data = SerializeUtil.sm_read_binary(reader);

            Logger.write(LogLevel.Verbose, "    version     : {0}", result.version);
            Logger.write(LogLevel.Verbose, "    data_len    : {0}", result.data.Length);

            return result;
        }
        /// <summary>
        /// Uploads new face data for a user and returns the device-assigned version. The request is
        /// the id at firmware width followed by the blob, with no version field.
        /// </summary>
        public Int64 add_face(FaceData face)
        {
            Logger.write(LogLevel.Debug, "{0} : add_face({1})", name_, face.id);

            MessageBuilder message = new MessageBuilder();

            check_firmware_type();
            message.type = AddFaceRequest;
            if (fw_type_ == FirmwareType.UserId_8Digit)
                message.writer.Write((int)face.id);
            else
                message.writer.Write(face.id);
            SerializeUtil.sm_write_binary(message.writer, face.data);

            BinaryReader reader = util_.communicate(transport_, message, AddFaceResponse).reader;
            long version = reader.ReadInt64();

            Logger.write(LogLevel.Verbose, "    version     : {0}", version);

            return version;
        }
        /// <summary>
        /// Like modify_user, the caller's current face version is sent between the id and the data,
        /// and the response is the new version.
        /// </summary>
        public Int64 modify_face(FaceData face)
        {
            Logger.write(LogLevel.Debug, "{0} : modify_face({1})", name_, face.id);
            Logger.write(LogLevel.Verbose, "    version     : {0}", face.version);

            MessageBuilder message = new MessageBuilder();

            check_firmware_type();
            message.type = ModifyFaceRequest;
            if (fw_type_ == FirmwareType.UserId_8Digit)
                message.writer.Write((int)face.id);
            else
                message.writer.Write(face.id);
            message.writer.Write(face.version);
            SerializeUtil.sm_write_binary(message.writer, face.data);

            BinaryReader reader = util_.communicate(transport_, message, ModifyFaceResponse).reader;
            long version = reader.ReadInt64();

            Logger.write(LogLevel.Verbose, "    version     : {0}", version);

            return version;
        }
        /// <summary>
        /// Sends the id and the version of the face to delete. Unlike delete_user, a null argument
        /// is not guarded against.
        /// </summary>
        public void delete_face(FaceVersion face)
        {
            Logger.write(LogLevel.Debug, "{0} : delete_face({1})", name_, face.id);
            Logger.write(LogLevel.Verbose, "    version     : {0}", face.version);

            MessageBuilder message = new MessageBuilder();

            check_firmware_type();
            message.type = DeleteFaceRequest;
            if (fw_type_ == FirmwareType.UserId_8Digit)
                message.writer.Write((int)face.id);
            else
                message.writer.Write(face.id);
            message.writer.Write(face.version);

            util_.communicate(transport_, message, DeleteFaceResponse);
        }
        
        /// <summary>
        /// An optional Int32 argument is encoded as a presence byte 1 followed by the value, or a
        /// single 0 byte when null. For example, timeout 5 sends 01 followed by 05 00 00 00.
        /// </summary>
        public void unlock_door(int? timeout)
        {
            Logger.write(LogLevel.Debug, "{0} : unlock_door({1})", name_, timeout);

            MessageBuilder message = new MessageBuilder();

            message.type = UnlockDoorRequest;
            if (timeout != null)
            {
                message.writer.Write((byte)1);
                message.writer.Write(timeout.Value);
            }
            else
            {
                message.writer.Write((byte)0);
            }
            util_.communicate(transport_, message, UnlockDoorResponse);
        }
        /// <summary>
        /// Uses the same optional-timeout encoding as unlock_door, under a different command code.
        /// </summary>
        public void show_verify_error(int? timeout)
        {
            Logger.write(LogLevel.Debug, "{0} : show_verify_error({1})", name_, timeout);

            MessageBuilder message = new MessageBuilder();

            message.type = ShowVerifyErrorRequest;
            if (timeout != null)
            {
                message.writer.Write((byte)1);
                message.writer.Write(timeout.Value);
            }
            else
            {
                message.writer.Write((byte)0);
            }
            util_.communicate(transport_, message, ShowVerifyErrorResponse);
        }
        /// <summary>
        /// A command with no payload and no response body. Only the acknowledgement matters.
        /// </summary>
        public void reset_state()
        {
            Logger.write(LogLevel.Debug, "{0} : reset_state", name_);

            MessageBuilder message = new MessageBuilder();

            message.type = ResetStateRequest;
            util_.communicate(transport_, message, ResetStateResponse);
        }
        /// <summary>
        /// The mode is sent as one byte, so CaptureMode values must fit in 0–255. After enabling
        /// capture, results arrive asynchronously through the on_capture_face event.
        /// </summary>
        public void set_face_capture_mode(CaptureMode mode)
        {
            Logger.write(LogLevel.Debug, "{0} : set_face_capture_mode({1})", name_, mode);

            MessageBuilder message = new MessageBuilder();

            message.type = SetFaceCaptureModeRequest;
            message.writer.Write((Byte)mode);
            util_.communicate(transport_, message, SetFaceCaptureModeResponse);
        }
        /// <summary>
        /// Card capture results arrive asynchronously through the on_capture_card event.
        /// </summary>
        public void set_card_capture_mode(CaptureMode mode)
        {
            Logger.write(LogLevel.Debug, "{0} : set_card_capture_mode({1})", name_, mode);

            MessageBuilder message = new MessageBuilder();

            message.type = SetCardCaptureModeRequest;
            message.writer.Write((Byte)mode);
            util_.communicate(transport_, message, SetCardCaptureModeResponse);
        }
        /// <summary>
        /// Entered PINs arrive through on_capture_pin, and cancellations arrive through
        /// on_pin_cancel.
        /// </summary>
        public void set_pin_input_mode(CaptureMode mode)
        {
            Logger.write(LogLevel.Debug, "{0} : set_pin_input_mode({1})", name_, mode);

            MessageBuilder message = new MessageBuilder();

            message.type = SetPinInputModeRequest;
            message.writer.Write((Byte)mode);
            util_.communicate(transport_, message, SetPinInputModeResponse);
        }
        /// <summary>
        /// Another payload-free command, sent with no arguments.
        /// </summary>
        public void sleep()
        {
            Logger.write(LogLevel.Debug, "{0} : sleep", name_);

            MessageBuilder message = new MessageBuilder();

            message.type = SleepRequest;
            util_.communicate(transport_, message, SleepResponse);
        }

        /// <summary>
        /// Returns the device's current bounds of verification log ids as two Int64 values. They
        /// are meant to be passed to get_verification_logs and delete_verification_logs.
        /// </summary>
        public void get_verification_log_range(out Int64 start, out Int64 end)
        {
            Logger.write(LogLevel.Debug, "{0} : get_verif_log_range", name_);

            MessageBuilder message = new MessageBuilder();

            message.type = VerificationLogRangeRequest;
            BinaryReader reader = util_.communicate(transport_, message, VerificationLogRangeResponse).reader;

            start = reader.ReadInt64();
            end = reader.ReadInt64();
            Logger.write(LogLevel.Verbose, "    start       : {0}", start);
            Logger.write(LogLevel.Verbose, "    end         : {0}", end);
        }
        /// <summary>
        /// Downloads the verification logs whose ids lie between start and end, in the order the
        /// device returns them. Each entry holds an Int64 id, a time32 value, an optional user id,
        /// an Int32 status and a has-photo byte.
        /// </summary>
        public VerificationLog[] get_verification_logs(Int64 start, Int64 end)
        {
            Logger.write(LogLevel.Debug, "{0} : get_verif_logs({1}, {2})", name_, start, end);

            MessageBuilder message = new MessageBuilder();

            // Needed because each log's user id uses the firmware-dependent width.
            check_firmware_type();
            message.type = VerificationLogRequest;
            message.writer.Write(start);
            message.writer.Write(end);

            BinaryReader reader = util_.communicate(transport_, message, VerificationLogResponse).reader;

            // The array is sized from this device-supplied count. A count of 0 yields an empty
            // array, with no entries read.
            Int32 num_log = reader.ReadInt32();

            VerificationLog[] logs = new VerificationLog[num_log];

            for (int i = 0; i < num_log; ++i)
            {
                VerificationLog o = new VerificationLog();

                o.id = reader.ReadInt64();
                o.time = SerializeUtil.sm_read_time32(reader);
                // The user is optional. A zero presence byte means no user was matched, and o.user
                // becomes null.
                if (reader.ReadByte() != 0)
                {
                    if (fw_type_ == FirmwareType.UserId_8Digit)
                        o.user = reader.ReadInt32();
                    else
                        o.user = reader.ReadInt64();
                }
                else
                    o.user = null;
                // The Int32 is cast straight to VerificationStatus. Values without a named member
                // are still stored as plain numbers.
                o.status = (VerificationStatus)reader.ReadInt32();
                o.has_photo = (reader.ReadByte() != 0);
                logs[i] = o;
                Logger.write(LogLevel.Verbose, "    [{0}] : {1}, {2}, {3}, {4}, {5}",
                                                  i, o.id, o.time, o.user, o.status, o.has_photo);
            }

            return logs;
        }
        /// <summary>
        /// Sends the same pair of Int64 bounds as the read call. The response has no body.
        /// </summary>
        public void delete_verification_logs(Int64 start, Int64 end)
        {
            Logger.write(LogLevel.Debug, "{0} : delete_verif_logs({1}, {2})", name_, start, end);

            MessageBuilder message = new MessageBuilder();

            message.type = DeleteVerificationLogRequest;
            message.writer.Write(start);
            message.writer.Write(end);

            util_.communicate(transport_, message, DeleteVerificationLogResponse);
        }

        /// <summary>
        /// The photo is looked up by the verification log id, written as Int64 regardless of
        /// firmware type. The response is a single length-prefixed blob.
        /// </summary>
        public byte[] get_photo_log(Int64 id)
        {
            Logger.write(LogLevel.Debug, "{0} : get_photo_log({1})", name_, id);

            MessageBuilder message = new MessageBuilder();

            message.type = PhotoLogRequest;
            message.writer.Write(id);

            BinaryReader reader = util_.communicate(transport_, message, PhotoLogResponse).reader;

            byte[] photo_data = SerializeUtil.sm_read_binary(reader);

            Logger.write(LogLevel.Verbose, "    data_len    : {0}", photo_data.Length);

            return photo_data;
        }
        /// <summary>
        /// Uses the same Int64 id as get_photo_log. The response has no body.
        /// </summary>
        public void delete_photo_log(Int64 id)
        {
            Logger.write(LogLevel.Debug, "{0} : delete_photo_log({1})", name_, id);

            MessageBuilder message = new MessageBuilder();

            message.type = DeletePhotoLogRequest;
            message.writer.Write(id);

            util_.communicate(transport_, message, DeletePhotoLogResponse);
        }
        
        /// <summary>
        /// Same shape as the verification range call: two Int64 values, start then end.
        /// </summary>
        public void get_system_log_range(out Int64 start, out Int64 end)
        {
            Logger.write(LogLevel.Debug, "{0} : get_sys_log_range", name_);

            MessageBuilder message = new MessageBuilder();

            message.type = SystemLogRangeRequest;
            BinaryReader reader = util_.communicate(transport_, message, SystemLogRangeResponse).reader;

            start = reader.ReadInt64();
            end = reader.ReadInt64();
            Logger.write(LogLevel.Verbose, "    start       : {0}", start);
            Logger.write(LogLevel.Verbose, "    end         : {0}", end);
        }
        /// <summary>
        /// System logs carry no user id, so unlike verification logs this method does not consult
        /// the firmware type. Each entry holds an Int64 id, a time32 value, an Int32 type and an
        /// Int64 parameter.
        /// </summary>
        public SystemLog[] get_system_logs(Int64 start, Int64 end)
        {
            Logger.write(LogLevel.Debug, "{0} : get_sys_logs({1}, {2})", name_, start, end);

            MessageBuilder message = new MessageBuilder();

            message.type = SystemLogRequest;
            message.writer.Write(start);
            message.writer.Write(end);

            BinaryReader reader = util_.communicate(transport_, message, SystemLogResponse).reader;

            Int32 num_log = reader.ReadInt32();

            SystemLog[] logs = new SystemLog[num_log];

            for (int i = 0; i < num_log; ++i)
            {
                SystemLog o = new SystemLog();

                o.id = reader.ReadInt64();
                o.time = SerializeUtil.sm_read_time32(reader);
                // The type is cast from Int32 without validation, like the verification status.
                o.type = (SystemLogType)reader.ReadInt32();
                o.param1 = reader.ReadInt64();
                logs[i] = o;
                Logger.write(LogLevel.Verbose, "    [{0}] : {1}, {2}, {3}, {4}",
                                                  i, o.id, o.time, o.type, o.param1);
            }

            return logs;
        }
        /// <summary>
        /// The response has no body.
        /// </summary>
        public void delete_system_logs(Int64 start, Int64 end)
        {
            Logger.write(LogLevel.Debug, "{0} : delete_sys_logs({1}, {2})", name_, start, end);

            MessageBuilder message = new MessageBuilder();

            message.type = DeleteSystemLogRequest;
            message.writer.Write(start);
            message.writer.Write(end);

            util_.communicate(transport_, message, DeleteSystemLogResponse);
        }
        
        /// <summary>
        /// The device sends an empty string when no master PIN is set. That case is returned as
        /// null, and the value is masked in the log.
        /// </summary>
        public String get_master_pin()
        {
            Logger.write(LogLevel.Debug, "{0} : get_master_pin", name_);

            MessageBuilder message = new MessageBuilder();

            message.type = GetMasterPinRequest;
            BinaryReader reader = util_.communicate(transport_, message, GetMasterPinResponse).reader;

            String pin = SerializeUtil.sm_read_utf16(reader);
            Logger.write(LogLevel.Verbose, "    PIN         : {0}", mask_secret(pin));

            // Together with the null-to-empty mapping in set_master_pin, this makes null and ""
            // mean the same thing on both sides. For example, set_master_pin(null) sends "", and
            // get_master_pin then returns null.
            if (pin.Length == 0)
                return null;
            else
                return pin;
        }
        /// <summary>
        /// Logs only whether a PIN was given. The value is sent as a UTF-16 string.
        /// </summary>
        public void set_master_pin(String pin)
        {
            Logger.write(LogLevel.Debug, "{0} : set_master_pin({1})", name_, mask_secret(pin));

            // Lets callers clear the PIN with null, because the device has no separate "absent"
            // encoding for this field.
            if (pin == null) pin = "";
            MessageBuilder message = new MessageBuilder();

            message.type = SetMasterPinRequest;
            SerializeUtil.sm_write_utf16(message.writer, pin);
            util_.communicate(transport_, message, SetMasterPinResponse);

        }

        /// <summary>
        /// Each getter below sends the single GetDeviceInfo command with a key, then reads a
        /// four-byte value. The signed or unsigned read is chosen per setting, but both consume 4
        /// bytes.
        /// </summary>
        public Language get_language()
        {
            Logger.write(LogLevel.Debug, "{0} : get_language", name_);

            MessageBuilder message = new MessageBuilder();

            message.type = GetDeviceInfoRequest;
            message.writer.Write(DeviceInfo_Language);
            BinaryReader reader = util_.communicate(transport_, message, GetDeviceInfoResponse).reader;

            return (Language)reader.ReadUInt32();
        }
        /// <summary>
        /// Read as a signed Int32 and returned unchanged, with no range check.
        /// </summary>
        public int get_sound_volume()
        {
            Logger.write(LogLevel.Debug, "{0} : get_sound_volume", name_);

            MessageBuilder message = new MessageBuilder();

            message.type = GetDeviceInfoRequest;
            message.writer.Write(DeviceInfo_SoundVolume);
            BinaryReader reader = util_.communicate(transport_, message, GetDeviceInfoResponse).reader;

            return reader.ReadInt32();
        }
        public VerifyMode get_verify_mode()
        {
            Logger.write(LogLevel.Debug, "{0} : get_verify_mode", name_);

            MessageBuilder message = new MessageBuilder();

            message.type = GetDeviceInfoRequest;
            message.writer.Write(DeviceInfo_VerifyMode);
            BinaryReader reader = util_.communicate(transport_, message, GetDeviceInfoResponse).reader;

            return (VerifyMode)reader.ReadInt32();
        }
        public PhotoSetting get_photo_setting()
        {
            Logger.write(LogLevel.Debug, "{0} : get_photo_setting", name_);

            MessageBuilder message = new MessageBuilder();

            message.type = GetDeviceInfoRequest;
            message.writer.Write(DeviceInfo_PhotoSetting);
            BinaryReader reader = util_.communicate(transport_, message, GetDeviceInfoResponse).reader;

            return (PhotoSetting)reader.ReadUInt32();
        }
        public int get_auto_sleep()
        {
            Logger.write(LogLevel.Debug, "{0} : get_auto_sleep", name_);

            MessageBuilder message = new MessageBuilder();

            message.type = GetDeviceInfoRequest;
            message.writer.Write(DeviceInfo_AutoSleep);
            BinaryReader reader = util_.communicate(transport_, message, GetDeviceInfoResponse).reader;

            return reader.ReadInt32();
        }
        public int get_verification_log_warning()
        {
            Logger.write(LogLevel.Debug, "{0} : get_verif_log_warning", name_);

            MessageBuilder message = new MessageBuilder();

            message.type = GetDeviceInfoRequest;
            message.writer.Write(DeviceInfo_TimeLogWarning);
            BinaryReader reader = util_.communicate(transport_, message, GetDeviceInfoResponse).reader;

            return reader.ReadInt32();
        }
        public int get_system_log_warning()
        {
            Logger.write(LogLevel.Debug, "{0} : get_sys_log_warning", name_);

            MessageBuilder message = new MessageBuilder();

            message.type = GetDeviceInfoRequest;
            message.writer.Write(DeviceInfo_SysLogWarning);
            BinaryReader reader = util_.communicate(transport_, message, GetDeviceInfoResponse).reader;

            return reader.ReadInt32();
        }
        public int get_reverify_time()
        {
            Logger.write(LogLevel.Debug, "{0} : get_reverify_time", name_);

            MessageBuilder message = new MessageBuilder();

            message.type = GetDeviceInfoRequest;
            message.writer.Write(DeviceInfo_ReverifyTime);
            BinaryReader reader = util_.communicate(transport_, message, GetDeviceInfoResponse).reader;

            return reader.ReadInt32();
        }
        public int get_door_open_time()
        {
            Logger.write(LogLevel.Debug, "{0} : get_door_open_time", name_);

            MessageBuilder message = new MessageBuilder();

            message.type = GetDeviceInfoRequest;
            message.writer.Write(DeviceInfo_DoorOpenTime);
            BinaryReader reader = util_.communicate(transport_, message, GetDeviceInfoResponse).reader;

            return reader.ReadInt32();
        }
        public int get_door_open_timeout()
        {
            Logger.write(LogLevel.Debug, "{0} : get_door_open_timeout", name_);

            MessageBuilder message = new MessageBuilder();

            message.type = GetDeviceInfoRequest;
            message.writer.Write(DeviceInfo_DoorOpenTimeout);
            BinaryReader reader = util_.communicate(transport_, message, GetDeviceInfoResponse).reader;

            return reader.ReadInt32();
        }
        /// <summary>
        /// The raw UInt32 is cast to the enum without validation.
        /// </summary>
        public DoorSensorType get_door_sensor_type()
        {
            Logger.write(LogLevel.Debug, "{0} : get_door_sensor_type", name_);

            MessageBuilder message = new MessageBuilder();

            message.type = GetDeviceInfoRequest;
            message.writer.Write(DeviceInfo_DoorSensorType);
            BinaryReader reader = util_.communicate(transport_, message, GetDeviceInfoResponse).reader;

            DoorSensorType type = (DoorSensorType)reader.ReadUInt32();
            Logger.write(LogLevel.Verbose, "    type        : {0}", type);
            return type;
        }
        public WiegandType get_wiegand_type()
        {
            Logger.write(LogLevel.Debug, "{0} : get_wiegand_type", name_);

            MessageBuilder message = new MessageBuilder();

            message.type = GetDeviceInfoRequest;
            message.writer.Write(DeviceInfo_WiegandType);
            BinaryReader reader = util_.communicate(transport_, message, GetDeviceInfoResponse).reader;

            WiegandType type = (WiegandType)reader.ReadUInt32();
            Logger.write(LogLevel.Verbose, "    type        : {0}", type);
            return type;
        }
        public Boolean get_watch_tamper()
        {
            Logger.write(LogLevel.Debug, "{0} : get_watch_tamper", name_);

            MessageBuilder message = new MessageBuilder();

            message.type = GetDeviceInfoRequest;
            message.writer.Write(DeviceInfo_WatchTamper);
            BinaryReader reader = util_.communicate(transport_, message, GetDeviceInfoResponse).reader;

            // Any non-zero UInt32 is treated as true. set_watch_tamper writes only 0 or 1.
            Boolean setting = (reader.ReadUInt32() != 0);
            Logger.write(LogLevel.Verbose, "    setting     : {0}", setting);
            return setting;
        }
        /// <summary>
        /// Email settings are a UInt32 byte length followed by that many ASCII bytes. A length of 0
        /// gives "" rather than null.
        /// </summary>
        public String get_manager_email()
        {
            Logger.write(LogLevel.Debug, "{0} : get_manager_email", name_);

            MessageBuilder message = new MessageBuilder();

            message.type = GetDeviceInfoRequest;
            message.writer.Write(DeviceInfo_ManagerEmail);
            BinaryReader reader = util_.communicate(transport_, message, GetDeviceInfoResponse).reader;

            // The unsigned length is cast to Int32. A value above Int32.MaxValue becomes negative,
            // which fails the len > 0 test, and "" is returned.
            Int32 len = (Int32)reader.ReadUInt32();
            String result = "";
            if (len > 0)
            {
                Byte[] data = reader.ReadBytes(len);
                result = Encoding.ASCII.GetString(data);
            }
            Logger.write(LogLevel.Verbose, "    setting     : {0}", result);
            return result;
        }
        /// <summary>
        /// Same length-prefixed ASCII layout as get_manager_email, under the DeviceEmail key.
        /// </summary>
        public String get_device_email()
        {
            Logger.write(LogLevel.Debug, "{0} : get_device_email", name_);

            MessageBuilder message = new MessageBuilder();

            message.type = GetDeviceInfoRequest;
            message.writer.Write(DeviceInfo_DeviceEmail);
            BinaryReader reader = util_.communicate(transport_, message, GetDeviceInfoResponse).reader;

            Int32 len = (Int32)reader.ReadUInt32();
            String result = "";
            if (len > 0)
            {
                Byte[] data = reader.ReadBytes(len);
                result = Encoding.ASCII.GetString(data);
            }
            Logger.write(LogLevel.Verbose, "    setting     : {0}", result);
            return result;
        }

        /// <summary>
        /// Each setter sends the same key as its getter, followed by a four-byte value. Enum values
        /// go as UInt32 and plain ints as Int32. The response has no body.
        /// </summary>
        public void set_language(Language value)
        {
            Logger.write(LogLevel.Debug, "{0} : set_language({1})", name_, value);

            MessageBuilder message = new MessageBuilder();

            message.type = SetDeviceInfoRequest;
            message.writer.Write(DeviceInfo_Language);
            message.writer.Write((UInt32)value);
            util_.communicate(transport_, message, SetDeviceInfoResponse);
        }
        public void set_sound_volume(int value)
        {
            Logger.write(LogLevel.Debug, "{0} : set_sound_volume({1})", name_, value);

            MessageBuilder message = new MessageBuilder();

            message.type = SetDeviceInfoRequest;
            message.writer.Write(DeviceInfo_SoundVolume);
            message.writer.Write(value);
            util_.communicate(transport_, message, SetDeviceInfoResponse);
        }
        public void set_verify_mode(VerifyMode value)
        {
            Logger.write(LogLevel.Debug, "{0} : set_verify_mode({1})", name_, value);

            MessageBuilder message = new MessageBuilder();

            message.type = SetDeviceInfoRequest;
            message.writer.Write(DeviceInfo_VerifyMode);
            message.writer.Write((UInt32)value);
            util_.communicate(transport_, message, SetDeviceInfoResponse);
        }
        public void set_photo_setting(PhotoSetting value)
        {
            Logger.write(LogLevel.Debug, "{0} : set_photo_setting({1})", name_, value);

            MessageBuilder message = new MessageBuilder();

            message.type = SetDeviceInfoRequest;
            message.writer.Write(DeviceInfo_PhotoSetting);
            message.writer.Write((UInt32)value);
            util_.communicate(transport_, message, SetDeviceInfoResponse);
        }
        public void set_auto_sleep(int value)
        {
            Logger.write(LogLevel.Debug, "{0} : set_auto_sleep({1})", name_, value);

            MessageBuilder message = new MessageBuilder();

            message.type = SetDeviceInfoRequest;
            message.writer.Write(DeviceInfo_AutoSleep);
            message.writer.Write(value);
            util_.communicate(transport_, message, SetDeviceInfoResponse);
        }
        public void set_verification_log_warning(int value)
        {
            Logger.write(LogLevel.Debug, "{0} : set_verif_log_warning({1})", name_, value);

            MessageBuilder message = new MessageBuilder();

            message.type = SetDeviceInfoRequest;
            message.writer.Write(DeviceInfo_TimeLogWarning);
            message.writer.Write(value);
            util_.communicate(transport_, message, SetDeviceInfoResponse);
        }
        public void set_system_log_warning(int value)
        {
            Logger.write(LogLevel.Debug, "{0} : set_sys_log_warning({1})", name_, value);

            MessageBuilder message = new MessageBuilder();

            message.type = SetDeviceInfoRequest;
            message.writer.Write(DeviceInfo_SysLogWarning);
            message.writer.Write(value);
            util_.communicate(transport_, message, SetDeviceInfoResponse);
        }
        public void set_reverify_time(int value)
        {
            Logger.write(LogLevel.Debug, "{0} : set_reverify_time({1})", name_, value);

            MessageBuilder message = new MessageBuilder();

            message.type = SetDeviceInfoRequest;
            message.writer.Write(DeviceInfo_ReverifyTime);
            message.writer.Write(value);
            util_.communicate(transport_, message, SetDeviceInfoResponse);
        }
        public void set_door_open_time(int value)
        {
            Logger.write(LogLevel.Debug, "{0} : set_door_open_time({1})", name_, value);

            MessageBuilder message = new MessageBuilder();

            message.type = SetDeviceInfoRequest;
            message.writer.Write(DeviceInfo_DoorOpenTime);
            message.writer.Write(value);
            util_.communicate(transport_, message, SetDeviceInfoResponse);
        }
        public void set_door_open_timeout(int value)
        {
            Logger.write(LogLevel.Debug, "{0} : set_door_open_timeout({1})", name_, value);

            MessageBuilder message = new MessageBuilder();

            message.type = SetDeviceInfoRequest;
            message.writer.Write(DeviceInfo_DoorOpenTimeout);
            message.writer.Write(value);
            util_.communicate(transport_, message, SetDeviceInfoResponse);
        }
        public void set_door_sensor_type(DoorSensorType value)
        {
            Logger.write(LogLevel.Debug, "{0} : set_door_sensor_type({1})", name_, value);

            MessageBuilder message = new MessageBuilder();

            message.type = SetDeviceInfoRequest;
            message.writer.Write(DeviceInfo_DoorSensorType);
            message.writer.Write((UInt32)value);
            util_.communicate(transport_, message, SetDeviceInfoResponse);
        }
        public void set_wiegand_type(WiegandType value)
        {
            Logger.write(LogLevel.Debug, "{0} : set_wiegand_type({1})", name_, value);

            MessageBuilder message = new MessageBuilder();

            message.type = SetDeviceInfoRequest;
            message.writer.Write(DeviceInfo_WiegandType);
            message.writer.Write((UInt32)value);
            util_.communicate(transport_, message, SetDeviceInfoResponse);
        }
        public void set_watch_tamper(Boolean value)
        {
            Logger.write(LogLevel.Debug, "{0} : set_watch_tamper({1})", name_, value);

            MessageBuilder message = new MessageBuilder();

            message.type = SetDeviceInfoRequest;
            message.writer.Write(DeviceInfo_WatchTamper);
            // The ternary yields an int, so this writes four bytes (1 or 0), matching the UInt32
            // read in get_watch_tamper.
            message.writer.Write(value ? 1 : 0);
            util_.communicate(transport_, message, SetDeviceInfoResponse);
        }
        /// <summary>
        /// Sends a UInt32 byte count followed by the ASCII bytes. Null and "" both send a zero
        /// length with no data.
        /// </summary>
        public void set_manager_email(String value)
        {
            Logger.write(LogLevel.Debug, "{0} : set_manager_email({1})", name_, value);

            MessageBuilder message = new MessageBuilder();

            message.type = SetDeviceInfoRequest;
            message.writer.Write(DeviceInfo_ManagerEmail);
            if (value == null)
            {
                message.writer.Write((UInt32)0);
            }
            else
            {
                // Encoding.ASCII replaces characters outside ASCII with '?'. Non-ASCII addresses
                // therefore change on the device.
                Byte[] data = Encoding.ASCII.GetBytes(value);
                message.writer.Write((UInt32)data.Length);
                message.writer.Write(data);
            }
            util_.communicate(transport_, message, SetDeviceInfoResponse);
        }
        public void set_device_email(String value)
        {
            Logger.write(LogLevel.Debug, "{0} : set_device_email({1})", name_, value);

            MessageBuilder message = new MessageBuilder();

            message.type = SetDeviceInfoRequest;
            message.writer.Write(DeviceInfo_DeviceEmail);
            if (value == null)
            {
                message.writer.Write((UInt32)0);
            }
            else
            {
                Byte[] data = Encoding.ASCII.GetBytes(value);
                message.writer.Write((UInt32)data.Length);
                message.writer.Write(data);
            }
            util_.communicate(transport_, message, SetDeviceInfoResponse);
        }
        /// <summary>
        /// Each section is 6 bytes: an enabled byte, start and end times as UInt16 minute counts,
        /// and a one-byte status.
        /// </summary>
        private static void read_time_section(BinaryReader reader, AttendanceTimeSection o)
        {
            o.enabled = (reader.ReadByte() != 0);
            o.start_time_in_minutes = reader.ReadUInt16();
            o.end_time_in_minutes = reader.ReadUInt16();
            o.status = (AttendanceStatus)reader.ReadByte();
        }
        /// <summary>
        /// The casts fix the field widths so the layout matches read_time_section regardless of the
        /// field types on AttendanceTimeSection.
        /// </summary>
        private static void write_time_section(BinaryWriter writer, AttendanceTimeSection o)
        {
            writer.Write(o.enabled ? (byte)1 : (byte)0);
            writer.Write((UInt16)o.start_time_in_minutes);
            writer.Write((UInt16)o.end_time_in_minutes);
            writer.Write((byte)o.status);
        }
        /// <summary>
        /// The auto-change-time table always holds this many sections. At 6 bytes each, the payload
        /// is 10 × 6 = 60 bytes.
        /// </summary>
        public static int NumAttendanceTimeSections { get { return 10; } }
        /// <summary>
        /// The response carries no count. Exactly NumAttendanceTimeSections records are read, so
        /// this constant must match the device.
        /// </summary>
        public AttendanceTimeSection[] get_attendance_time_section()
        {
            Logger.write(LogLevel.Debug, "{0} : get_attend_time_section", name_);

            MessageBuilder message = new MessageBuilder();

            message.type = GetAutoChangeTimeRequest;
            BinaryReader reader = util_.communicate(transport_, message, GetAutoChangeTimeResponse).reader;

            AttendanceTimeSection[] sections = new AttendanceTimeSection[NumAttendanceTimeSections];
            for (int i = 0; i < sections.Length; ++i)
            {
                AttendanceTimeSection o = new AttendanceTimeSection();
                read_time_section(reader, o);
                sections[i] = o;
                Logger.write(LogLevel.Verbose, "    [{0}] : {1}, {2}, {3}, {4}",
                                                  i, o.enabled, o.start_time_in_minutes, o.end_time_in_minutes, o.status);

            }
            return sections;
        }
        /// <summary>
        /// Replaces the whole table in one request, so the array must contain every section.
        /// </summary>
        public void set_attendance_time_section(AttendanceTimeSection[] value)
        {
            if (value == null) throw new ArgumentNullException("value");

            Logger.write(LogLevel.Debug, "{0} : set_attend_time_section", name_);
            if (Logger.should_log(LogLevel.Verbose))
            {
                for (int i = 0; i < value.Length; ++i)
                {
                    Logger.write(LogLevel.Verbose, "    [{0}] : {1}, {2}, {3}, {4}",
                        i, value[i].enabled, value[i].start_time_in_minutes, value[i].end_time_in_minutes, value[i].status);
                }
            }

            // Arrays of any other length are rejected before anything is sent, because the device
            // expects exactly 10 fixed-size records.
            if (value.Length != NumAttendanceTimeSections)
                throw new ArgumentException(string.Format("Number of attendance time sections should be {0}", NumAttendanceTimeSections), "value");

            MessageBuilder message = new MessageBuilder();

            message.type = SetAutoChangeTimeRequest;
            BinaryWriter writer = message.writer;
            foreach (var section in value)
            {
                // A null entry is sent as a default-constructed section instead of failing the
                // write.
                AttendanceTimeSection o = (section == null) ? new AttendanceTimeSection() : section;
                write_time_section(writer, o);
            }

            util_.communicate(transport_, message, SetAutoChangeTimeResponse);

        }
        /// <summary>
        /// Each entry is 7 bytes: timezone number, weekday, start time and end time as UInt16, and
        /// a verification mode byte.
        /// </summary>
        private static void read_access_timezone(BinaryReader reader, AccessTimezone o)
        {
            o.Timezone = reader.ReadByte();
            o.Weekday = (AccessTimezone.Day)reader.ReadByte();
            o.StartTime = reader.ReadUInt16();
            o.EndTime = reader.ReadUInt16();
            o.Verification = (TzVerifyMode)reader.ReadByte();
        }
        private static void write_access_timezone(BinaryWriter writer, AccessTimezone o)
        {
            writer.Write((byte)o.Timezone);
            writer.Write((byte)o.Weekday);
            writer.Write((UInt16)o.StartTime);
            writer.Write((UInt16)o.EndTime);
            writer.Write((byte)o.Verification);
        }
        /// <summary>
        /// The access timezone table is one entry per timezone per weekday.
        /// </summary>
        public static int NumberOfAccessTimezones { get { return 50; } }
        public static int NumberOfAccessTimezoneDays { get { return 7; } }
        public static int AccessTimezoneNo4Closed { get { return 50; } }
        public static int NumberOfAccessTimezonesWithVerification { get { return 10; } }
        /// <summary>
        /// Reads the full 50 × 7 = 350-entry table. At 7 bytes per entry, that is 2450 bytes in the
        /// response, with no leading count.
        /// </summary>
        public AccessTimezone[] get_access_timezone()
        {
            Logger.write(LogLevel.Debug, "{0} : get_access_timezone", name_);

            MessageBuilder message = new MessageBuilder();

            message.type = GetAccessTimezoneRequest;
            BinaryReader reader = util_.communicate(transport_, message, GetAccessTimezoneResponse).reader;

            // The array's order is whatever order the device sends. Callers should use each
            // entry's Timezone and Weekday fields rather than assume an index formula.
            AccessTimezone[] result = new AccessTimezone[NumberOfAccessTimezones * NumberOfAccessTimezoneDays];
            for (int i = 0; i < result.Length; ++i)
            {
                AccessTimezone o = new AccessTimezone();
                read_access_timezone(reader, o);
                result[i] = o;
                Logger.write(LogLevel.Verbose, "    [{0}] = [{1} - {2}] : {3}, {4}, {5}",
                                                  i,
                                                  o.Timezone,
                                                  o.Weekday,
                                                  o.StartTime,
                                                  o.EndTime,
                                                  o.Verification);

            }
            return result;
        }
        /// <summary>
        /// Writes the full 350-entry table. Entries are sent in array order, with nulls replaced by
        /// default AccessTimezone objects.
        /// </summary>
        public void set_access_timezone(AccessTimezone[] value)
        {
            if (value == null) throw new ArgumentNullException("value");

            Logger.write(LogLevel.Debug, "{0} : set_access_timezone", name_);

            if (Logger.should_log(LogLevel.Verbose))
            {
                for (int i = 0; i < value.Length; ++i)
                {
                    Logger.write(LogLevel.Verbose, "    [{0}] = [{1} - {2}] : {3}, {4}, {5}",
                                                      i,
                                                      value[i].Timezone,
                                                      value[i].Weekday,
                                                      value[i].StartTime,
                                                      value[i].EndTime,
                                                      value[i].Verification);

                }
            }

            // Any length other than 350 is rejected before the request is built.
            if (value.Length != NumberOfAccessTimezones * NumberOfAccessTimezoneDays)
                throw new ArgumentException(string.Format("Number of access timezones should be {0}", NumberOfAccessTimezones * NumberOfAccessTimezoneDays), "value");

            MessageBuilder message = new MessageBuilder();

            message.type = SetAccessTimezoneRequest;
            BinaryWriter writer = message.writer;
            foreach (var timezone in value)
            {
                AccessTimezone o = (timezone == null) ? new AccessTimezone() : timezone;
                write_access_timezone(writer, o);
            }

            util_.communicate(transport_, message, SetAccessTimezoneResponse);

        }
        /// <summary>
        /// The bell table size. Each bell is 4 bytes: an enabled byte, a UInt16 time in minutes and
        /// a tone byte.
        /// </summary>
        public static int NumBells { get { return 24; } }
        private static void read_bell(BinaryReader reader, Bell o)
        {
            o.enabled = (reader.ReadByte() != 0);
            o.time_in_minutes = reader.ReadUInt16();
            o.tone = reader.ReadByte();
        }
        private static void write_bell(BinaryWriter writer, Bell o)
        {
            writer.Write(o.enabled ? (byte)1 : (byte)0);
            writer.Write((UInt16)o.time_in_minutes);
            writer.Write((byte)o.tone);
        }
        /// <summary>
        /// The response starts with the ring count as a four-byte integer, followed by 24 bell
        /// records. That is 4 + 24 × 4 = 100 bytes.
        /// </summary>
        public void get_bells(out Bell[] bells, out int ring_count)
        {
            Logger.write(LogLevel.Debug, "{0} : get_bells", name_);
            // The out parameters are given values before the request is sent, as C# requires for
            // out parameters on every path.
            bells = null;
            ring_count = 0;

            MessageBuilder message = new MessageBuilder();

            message.type = GetBellTimeRequest;
            BinaryReader reader = util_.communicate(transport_, message, GetBellTimeResponse).reader;

            int count = reader.ReadInt32();

            Bell[] result = new Bell[NumBells];
            for (int i = 0; i < result.Length; ++i)
            {
                Bell o = new Bell();
                read_bell(reader, o);
                result[i] = o;
                Logger.write(LogLevel.Verbose, "    [{0}] : {1}, {2}, {3}",
                                                  i,
                                                  o.enabled,
                                                  o.time_in_minutes,
                                                  o.tone);

            }
            bells = result;
            ring_count = count;
        }
        /// <summary>
        /// ring_count travels ahead of the bells as a UInt32, so a negative int is written as its
        /// two's-complement bit pattern.
        /// </summary>
        public void set_bells(Bell[] bells, int ring_count)
        {
            if (bells == null) throw new ArgumentNullException();

            Logger.write(LogLevel.Debug, "{0} : set_bells", name_);

            if (Logger.should_log(LogLevel.Verbose))
            {
                for (int i = 0; i < bells.Length; ++i)
                {
                    Logger.write(LogLevel.Verbose, "    [{0}] : {1}, {2}, {3}",
                                                      i,
                                                      bells[i].enabled,
                                                      bells[i].time_in_minutes,
                                                      bells[i].tone);
                }
                Logger.write(LogLevel.Verbose, "    ring_count : {0}", ring_count);
            }

            // Exactly 24 bells are required, the same fixed count get_bells reads back.
            if (bells.Length != NumBells)
                throw new ArgumentException("bells");

            MessageBuilder message = new MessageBuilder();

            message.type = SetBellTimeRequest;
            BinaryWriter writer = message.writer;
            writer.Write((UInt32)ring_count);
            foreach (var bell in bells)
            {
                // As with the other tables, a null slot is sent as a default Bell.
                Bell o = (bell == null) ? new Bell() : bell;
                write_bell(writer, o);
            }

            util_.communicate(transport_, message, SetBellTimeResponse);

        }
        /// <summary>
        /// The request has no payload. The response has no body.
        /// </summary>
        public void camera_led_on()
        {
            Logger.write(LogLevel.Debug, "{0} : camera_led_on", name_);

            MessageBuilder message = new MessageBuilder();

            message.type = CameraLedOnRequest;
            util_.communicate(transport_, message, CameraLedOnResponse);
        }
        public void camera_led_off()
        {
            Logger.write(LogLevel.Debug, "{0} : camera_led_off", name_);

            MessageBuilder message = new MessageBuilder();

            message.type = CameraLedOffRequest;
            util_.communicate(transport_, message, CameraLedOffResponse);

        }
        /// <summary>
        /// User photos are sent to the device in a buffer of exactly this size, 8192 bytes.
        /// </summary>
        public int MaxUserPhotoSize { get { return 8 * 1024; } }
        /// <summary>
        /// Returns through an out parameter. photo_data is left null unless the device's existence
        /// byte is exactly 1.
        /// </summary>
        public void get_user_photo(Int64 user_id, out byte[] photo_data)
        {
            Logger.write(LogLevel.Debug, "{0} : get_user_photo({1})", name_, user_id);
            photo_data = null;

            // Called before the request is built, because the user id width depends on the
            // firmware type.
            check_firmware_type();
            MessageBuilder message = new MessageBuilder();
            message.type = GetUserPhotoRequest;
            if (fw_type_ == FirmwareType.UserId_8Digit)
                message.writer.Write((int)user_id);
            else
                message.writer.Write(user_id);

            BinaryReader reader = util_.communicate(transport_, message, GetUserPhotoResponse).reader;
            Byte exists = reader.ReadByte();
            if (exists == 1)
                photo_data = SerializeUtil.sm_read_binary(reader);

            Logger.write(LogLevel.Verbose, "    exists : {0}, data_len : {1}", exists, photo_data == null ? 0 : photo_data.Length);
        }
        /// <summary>
        /// Uploads a user photo and returns whether the device reported success, meaning a response
        /// byte equal to 1. A null photo sends an empty blob.
        /// </summary>
        public Boolean set_user_photo(Int64 user_id, byte[] photo_data)
        {
            Logger.write(LogLevel.Debug, "{0} : set_user_photo({1})", name_, user_id);

            // The size limit is checked before any firmware query or network traffic.
            if (photo_data != null && photo_data.Length > MaxUserPhotoSize)
                throw new ArgumentOutOfRangeException("value");

            check_firmware_type();
            MessageBuilder message = new MessageBuilder();
            message.type = SetUserPhotoRequest;
            if (fw_type_ == FirmwareType.UserId_8Digit)
                message.writer.Write((int)user_id);
            else
                message.writer.Write(user_id);

            if (photo_data == null)
            {
                byte[] data = new byte[0];
                SerializeUtil.sm_write_binary(message.writer, data);
            }
            else
            {
                // A shorter photo is zero-padded to the full size. For example, a 3000-byte photo
                // is sent as 8192 bytes, the last 5192 of them zero.
                byte[] data = new byte[MaxUserPhotoSize];
                Array.Copy(photo_data, 0, data, 0, photo_data.Length);
                SerializeUtil.sm_write_binary(message.writer, data);
            }

            BinaryReader reader = util_.communicate(transport_, message, SetUserPhotoResponse).reader;
            Boolean succeeded = (reader.ReadByte() == 1);

            Logger.write(LogLevel.Verbose, "    succeeded   : {0}", succeeded);
            return succeeded;
        }

        /// <summary>
        /// Disposing the device disposes the transport it was constructed with.
        /// </summary>
        public void Dispose()
        {
            Logger.write(LogLevel.Debug, "{0} : Disposing", name_);
            if (transport_ != null)
                transport_.Dispose();
        }

        /// <summary>
        /// The transport calls this once per incoming transaction. Each handler here either replies
        /// and disposes the transaction, or disposes it without replying, and the accept is
        /// re-armed afterward.
        /// </summary>
        private void on_remote_transaction(SecureTransport transport,
                                   SecureTransaction transaction,
                                   MessageParser message)
        {
            Logger.write(LogLevel.Debug, "{0} : remote_transaction {1}", name_, message.type);

            // A null transaction signals a disconnect. This return happens before the try block,
            // so the finally below does not run and no new accept is started.
            if (transaction == null)
            {
                Logger.write(LogLevel.Verbose, "    transport has been disconnected.");
                return;
            }

            try
            {
                switch (message.type)
                {
                // Type 0 is a keep-alive from the device. It gets an empty reply, unlike the
                // notification cases, which get none.
                case 0:
                    on_check_connection(transaction);
                    break;
                case FaceCaptureNotify:
                    on_face_capture_notify(transaction, message);
                    break;
                case CardCaptureNotify:
                    on_card_capture_notify(transaction, message);
                    break;
                case PinCaptureNotify:
                    on_pin_capture_notify(transaction, message);
                    break;
                case VerificationLogNotify:
                    on_verification_log_notify(transaction, message);
                    break;
                case SystemLogNotify:
                    on_system_log_notify(transaction, message);
                    break;
                case PinInputCancelledNotify:
                    on_pin_cancel_notify(transaction, message);
                    break;
                case EventNotify:
                    on_event_notify(transaction, message);
                    break;
                // Any unrecognised type is answered with DeviceException.InvalidCommand in a
                // type-2 reply, so the device is not left waiting.
                default:
                    {
                        try
                        {
                            MessageBuilder response = new MessageBuilder();
                            response.type = 2;
                            response.writer.Write(DeviceException.InvalidCommand);
                            transaction.send(response);
                        }
                        finally
                        {
                            // The transaction is disposed even if sending the error reply throws.
                            transaction.Dispose();
                        }
                        break;
                    }
                }
            }
            finally
            {
                // Re-arming happens after the handler returns, and also when it throws, so
                // further remote transactions are still accepted.
                transport_.begin_accept_transaction(on_remote_transaction);
            }
        }

        /// <summary>
        /// Sends an empty type-2 reply, then disposes the transaction whether or not the send
        /// succeeded.
        /// </summary>
        private void on_check_connection(SecureTransaction transaction)
        {
            Logger.write(LogLevel.Debug, "{0} : on_check_connection", name_);

            try
            {
                var response = new MessageBuilder();
                response.type = 2;
                transaction.send(response);
            }
            finally
            {
                transaction.Dispose();
            }
        }
        /// <summary>
        /// Notifications are disposed immediately, without any reply, and the payload is read
        /// afterwards from the already-received message. The face payload is a single binary blob.
        /// </summary>
        private void on_face_capture_notify(SecureTransaction transaction, MessageParser message)
        {
            Logger.write(LogLevel.Debug, "{0} : on_face_capture_notify", name_);
            transaction.Dispose();

            BinaryReader reader = message.reader;
            Byte[] body = SerializeUtil.sm_read_binary(reader);
            Logger.write(LogLevel.Verbose, "    len : {0}", body.Length);

            // The delegate is copied to a local first. A concurrent unsubscribe that sets the
            // field to null between the check and the call cannot then cause a null invocation.
            var handler = face_capture_handler_;
            if (handler != null)
            {
                handler(body);
            }
        }
        /// <summary>
        /// The card payload is also a single binary blob, passed unchanged to subscribers.
        /// </summary>
        private void on_card_capture_notify(SecureTransaction transaction, MessageParser message)
        {
            Logger.write(LogLevel.Debug, "{0} : on_card_capture_notify", name_);
            transaction.Dispose();

            BinaryReader reader = message.reader;
            Byte[] body = SerializeUtil.sm_read_binary(reader);
            Logger.write(LogLevel.Verbose, "    len : {0}", body.Length);

            var handler = card_capture_handler_;
            if (handler != null)
            {
                handler(body);
            }
        }
        /// <summary>
        /// The entered PIN arrives as a UTF-8 string. It is masked in the log but passed to
        /// subscribers in plain form.
        /// </summary>
        private void on_pin_capture_notify(SecureTransaction transaction, MessageParser message)
        {
            Logger.write(LogLevel.Debug, "{0} : on_pin_capture_notify", name_);
            transaction.Dispose();

            BinaryReader reader = message.reader;
            String body = SerializeUtil.sm_read_utf8(reader);
            Logger.write(LogLevel.Verbose, "    PIN : {0}", mask_secret(body));

            var handler = pin_capture_handler_;
            if (handler != null)
            {
                handler(body);
            }
        }
        /// <summary>
        /// The payload is only the new log's Int64 id. Subscribers fetch the log itself with
        /// get_verification_logs.
        /// </summary>
        private void on_verification_log_notify(SecureTransaction transaction, MessageParser message)
        {
            Logger.write(LogLevel.Debug, "{0} : on_verif_log_notify", name_);
            transaction.Dispose();

            BinaryReader reader = message.reader;
            Int64 body = reader.ReadInt64();
            Logger.write(LogLevel.Verbose, "    id : {0}", body);

            var handler = verification_log_handler_;
            if (handler != null)
            {
                handler(body);
            }
        }
        /// <summary>
        /// Like the verification notice, only the new system log id is delivered.
        /// </summary>
        private void on_system_log_notify(SecureTransaction transaction, MessageParser message)
        {
            Logger.write(LogLevel.Debug, "{0} : on_sys_log_notify", name_);
            transaction.Dispose();

            BinaryReader reader = message.reader;
            Int64 body = reader.ReadInt64();
            Logger.write(LogLevel.Verbose, "    id : {0}", body);

            var handler = system_log_handler_;
            if (handler != null)
            {
                handler(body);
            }
        }
        /// <summary>
        /// There is no payload to read. Subscribers are called with no arguments.
        /// </summary>
        private void on_pin_cancel_notify(SecureTransaction transaction, MessageParser message)
        {
            Logger.write(LogLevel.Debug, "{0} : on_pin_cancel_notify", name_);
            transaction.Dispose();

            var handler = pin_cancel_handler_;
            if (handler != null)
            {
                handler();
            }
        }
        /// <summary>
        /// The event payload is a single Int32 code. Code 3 raises on_human_approach, and every
        /// other code is logged and ignored.
        /// </summary>
        private void on_event_notify(SecureTransaction transaction, MessageParser message)
        {
            Logger.write(LogLevel.Debug, "{0} : on_event_notify", name_);
            transaction.Dispose();

            BinaryReader reader = message.reader;
            int body = reader.ReadInt32();
            Logger.write(LogLevel.Verbose, "    event : {0}", body);

            switch (body)
            {
            case 3:
                {
                    HumanApproachHandler handler = human_approach_handler_;
                    if (handler != null)
                        handler();
                    break;
                }
            default:
                break;
            }
        }

        /// <summary>
        /// Backing fields for the events below. They are written only by the compare-exchange loops
        /// and read once into a local by each notification handler.
        /// </summary>
        private FaceCaptureHandler face_capture_handler_;
        private CardCaptureHandler card_capture_handler_;
        private PinCaptureHandler pin_capture_handler_;
        private VerificationLogHandler verification_log_handler_;
        private SystemLogHandler system_log_handler_;
        private PinInputCancellationHandler pin_cancel_handler_;
        private HumanApproachHandler human_approach_handler_;

        /// <summary>
        /// Lock-free subscription. The loop builds a combined delegate from the current value and
        /// installs it only if the field still holds that value. Otherwise it retries with whatever
        /// another thread stored, so concurrent adds and removes are never lost.
        /// </summary>
        public event FaceCaptureHandler on_capture_face {
            add
            {
                FaceCaptureHandler _new, _old, _cur = this.face_capture_handler_;
                do
                { _old = _cur; _new = (FaceCaptureHandler)Delegate.Combine(_old, value); }
                while ((object)(_cur = Interlocked.CompareExchange(ref this.face_capture_handler_, _new, _old)) != (object)_old);
            }
            // Delegate.Remove returns null when the last subscriber is removed, which is what the
            // handlers' null check expects.
            remove
            {
                FaceCaptureHandler _new, _old, _cur = this.face_capture_handler_;
                do
                { _old = _cur; _new = (FaceCaptureHandler)Delegate.Remove(_old, value); }
                while ((object)(_cur = Interlocked.CompareExchange(ref this.face_capture_handler_, _new, _old)) != (object)_old);
            }
        }
        /// <summary>
        /// Same compare-exchange pattern as on_capture_face, for card capture notifications.
        /// </summary>
        public event CardCaptureHandler on_capture_card {
            add
            {
                CardCaptureHandler _new, _old, _cur = this.card_capture_handler_;
                do
                { _old = _cur; _new = (CardCaptureHandler)Delegate.Combine(_old, value); }
                while ((object)(_cur = Interlocked.CompareExchange(ref this.card_capture_handler_, _new, _old)) != (object)_old);
            }
            remove
            {
                CardCaptureHandler _new, _old, _cur = this.card_capture_handler_;
                do
                { _old = _cur; _new = (CardCaptureHandler)Delegate.Remove(_old, value); }
                while ((object)(_cur = Interlocked.CompareExchange(ref this.card_capture_handler_, _new, _old)) != (object)_old);
            }
        }
        /// <summary>
        /// Same pattern, for PIN capture notifications.
        /// </summary>
        public event PinCaptureHandler on_capture_pin {
            add
            {
                PinCaptureHandler _new, _old, _cur = this.pin_capture_handler_;
                do
                { _old = _cur; _new = (PinCaptureHandler)Delegate.Combine(_old, value); }
                while ((object)(_cur = Interlocked.CompareExchange(ref this.pin_capture_handler_, _new, _old)) != (object)_old);
            }
            remove
            {
                PinCaptureHandler _new, _old, _cur = this.pin_capture_handler_;
                do
                { _old = _cur; _new = (PinCaptureHandler)Delegate.Remove(_old, value); }
                while ((object)(_cur = Interlocked.CompareExchange(ref this.pin_capture_handler_, _new, _old)) != (object)_old);
            }
        }
        /// <summary>
        /// Same pattern, for verification log notifications.
        /// </summary>
        public event VerificationLogHandler on_verification_log {
            add
            {
                VerificationLogHandler _new, _old, _cur = this.verification_log_handler_;
                do
                { _old = _cur; _new = (VerificationLogHandler)Delegate.Combine(_old, value); }
                while ((object)(_cur = Interlocked.CompareExchange(ref this.verification_log_handler_, _new, _old)) != (object)_old);
            }
            remove
            {
                VerificationLogHandler _new, _old, _cur = this.verification_log_handler_;
                do
                { _old = _cur; _new = (VerificationLogHandler)Delegate.Remove(_old, value); }
                while ((object)(_cur = Interlocked.CompareExchange(ref this.verification_log_handler_, _new, _old)) != (object)_old);
            }
        }
        /// <summary>
        /// Same pattern, for system log notifications.
        /// </summary>
        public event SystemLogHandler on_system_log {
            add
            {
                SystemLogHandler _new, _old, _cur = this.system_log_handler_;
                do
                { _old = _cur; _new = (SystemLogHandler)Delegate.Combine(_old, value); }
                while ((object)(_cur = Interlocked.CompareExchange(ref this.system_log_handler_, _new, _old)) != (object)_old);
            }
            remove
            {
                SystemLogHandler _new, _old, _cur = this.system_log_handler_;
                do
                { _old = _cur; _new = (SystemLogHandler)Delegate.Remove(_old, value); }
                while ((object)(_cur = Interlocked.CompareExchange(ref this.system_log_handler_, _new, _old)) != (object)_old);
            }
        }
        /// <summary>
        /// Same pattern, for PIN input cancellations.
        /// </summary>
        public event PinInputCancellationHandler on_pin_cancel {
            add
            {
                PinInputCancellationHandler _new, _old, _cur = this.pin_cancel_handler_;
                do
                { _old = _cur; _new = (PinInputCancellationHandler)Delegate.Combine(_old, value); }
                while ((object)(_cur = Interlocked.CompareExchange(ref this.pin_cancel_handler_, _new, _old)) != (object)_old);
            }
            remove
            {
                PinInputCancellationHandler _new, _old, _cur = this.pin_cancel_handler_;
                do
                { _old = _cur; _new = (PinInputCancellationHandler)Delegate.Remove(_old, value); }
                while ((object)(_cur = Interlocked.CompareExchange(ref this.pin_cancel_handler_, _new, _old)) != (object)_old);
            }
        }
        /// <summary>
        /// Same pattern, for the human approach event raised by event code 3.
        /// </summary>
        public event HumanApproachHandler on_human_approach {
            add
            {
                HumanApproachHandler _new, _old, _cur = this.human_approach_handler_;
                do
                { _old = _cur; _new = (HumanApproachHandler)Delegate.Combine(_old, value); }
                while ((object)(_cur = Interlocked.CompareExchange(ref this.human_approach_handler_, _new, _old)) != (object)_old);
            }
            remove
            {
                HumanApproachHandler _new, _old, _cur = this.human_approach_handler_;
                do
                { _old = _cur; _new = (HumanApproachHandler)Delegate.Remove(_old, value); }
                while ((object)(_cur = Interlocked.CompareExchange(ref this.human_approach_handler_, _new, _old)) != (object)_old);
            }
        }





        /// <summary>
        /// Forwards directly to the shared DeviceUtil command, with no device-specific payload.
        /// </summary>
        public void ping()
        {
            Logger.write(LogLevel.Debug, "{0} : ping", name_);
            util_.ping(transport_);
        }
        /// <summary>
        /// Besides returning the version, this sets the firmware type that every id-bearing request
        /// depends on. The top bit of version_number is a flag, not part of the version. For
        /// example, 0x80010203 gives UserId_15Digit and stored version 0x00010203, while 0x00010203
        /// gives UserId_8Digit.
        /// </summary>
        public VersionInfo get_version()
        {
            Logger.write(LogLevel.Debug, "{0} : get_version", name_);
            verInfo_ = util_.get_version(transport_);
            if ((verInfo_.version_number & 0x80000000) == 0)
            {
                fw_type_ = FirmwareType.UserId_8Digit;
            }
            else
            {
                fw_type_ = FirmwareType.UserId_15Digit;
            }
            // The flag bit is cleared on the cached VersionInfo, so VerInfo.version_number only
            // holds the real version value.
            verInfo_.version_number &= 0x7fffffff;
            Logger.write(LogLevel.Verbose, "    version : 0x{0:X}", verInfo_.version_number);

            return verInfo_;
        }
        /// <summary>
        /// Forwards the job id unchanged to the shared DeviceUtil command.
        /// </summary>
        public void stop_job(UInt32 id)
        {
            Logger.write(LogLevel.Debug, "{0} : stop_job({1})", name_, id);

            util_.stop_job(transport_, id);
        }
        /// <summary>
        /// The result array comes from DeviceUtil. Each entry's id and name are logged at verbose
        /// level.
        /// </summary>
        public Job[] query_jobs()
        {
            Logger.write(LogLevel.Debug, "{0} : query_jobs", name_);

            Job[] result = util_.query_jobs(transport_);
            for (int i = 0; i < result.Length; ++i)
            {
                Logger.write(LogLevel.Verbose, "    [{0}] : {1}, {2}", i, result[i].id, result[i].name);
            }

            return result;
        }
        /// <summary>
        /// Device time is read and written through the shared DeviceUtil commands. This class adds
        /// only logging.
        /// </summary>
        public DateTime get_time()
        {
            Logger.write(LogLevel.Debug, "{0} : get_time", name_);

            DateTime result = util_.get_time(transport_);

            Logger.write(LogLevel.Verbose, "    datetime    : {0}", result);

            return result;
        }
        public void set_time(DateTime time)
        {
            Logger.write(LogLevel.Debug, "{0} : set_time({1})", name_, time);

            util_.set_time(transport_, time);
        }
        /// <summary>
        /// Delegates to the shared DeviceUtil command. This class does not track what the device
        /// erases.
        /// </summary>
        public void clear_data()
        {
            Logger.write(LogLevel.Debug, "{0} : clear_data", name_);

            util_.clear_data(transport_);
        }
        public void restart()
        {
            Logger.write(LogLevel.Debug, "{0} : restart", name_);

            util_.restart(transport_);
        }

        /// <summary>
        /// Each read of this property performs a full request/response round trip. The result is
        /// not cached. The serial number is read as a UTF-8 string.
        /// </summary>
        public String unique_serial_number {
            get
            {
                MessageBuilder request = new MessageBuilder();
                request.type = GetSerialNumberRequest;
                MessageParser response = util_.communicate(transport_, request, GetSerialNumberResponse);
                return SerializeUtil.sm_read_utf8(response.reader);
            }
        }

        private static readonly DateTime Epoch = new DateTime(1970, 1, 1);

        /// <summary>
        /// Set once from the transport's remote endpoint in the constructor, and used only as a log
        /// prefix.
        /// </summary>
        private String name_;
        /// <summary>
        /// Owned by this instance and disposed in Dispose.
        /// </summary>
        private SecureTransport transport_;
        /// <summary>
        /// Null until get_version runs. check_version_with_timezone dereferences it, so user-record
        /// reads and writes rely on check_firmware_type having loaded it first.
        /// </summary>
        private VersionInfo verInfo_;
    }
}
