/*
 * Holds the request-reply exchange that the device classes share, plus the general requests built
 * on it: connection check, version, jobs, time, clearing data and restart. Each request builds a
 * MessageBuilder and hands it to communicate. communicate opens a transaction of its own, sends,
 * waits for one reply and ends the transaction, and the caller then reads the reply's fields in
 * order with the SerializeUtil encodings. The class keeps no state beyond constants, so one
 * instance can serve several transports.
 */
namespace Selnenia.Device.Util
{
    using Selnenia.Device.Common;
    using Selnenia.Device.Connection;
    using System;
    using System.IO;

    /// <summary>
    /// Requests every terminal answers, whatever its kind, and the request-reply exchange that
    /// the device classes share.
    /// </summary>
    public class DeviceUtil
    {
        // enum MessageType
        private const UInt32 CheckConnection = 0;
        private const UInt32 ErrorResponse = 2;
        private const UInt32 ReqFlag = 0x0000;
        /// <summary>
        /// Each reply type is its request type with this bit set, so VersionRequest 0x10000 is
        /// answered by 0x14000.
        /// </summary>
        private const UInt32 RespFlag = 0x4000;
        private const UInt32 VersionRequest = 0x10000 | ReqFlag;
        private const UInt32 VersionResponse = 0x10000 | RespFlag;
        private const UInt32 StopJobRequest = 0x10001 | ReqFlag;
        private const UInt32 StopJobResponse = 0x10001 | RespFlag;
        private const UInt32 QueryJobsRequest = 0x10002 | ReqFlag;
        private const UInt32 QueryJobsResponse = 0x10002 | RespFlag;
        private const UInt32 GetTimeRequest = 0x10003 | ReqFlag;
        private const UInt32 GetTimeResponse = 0x10003 | RespFlag;
        private const UInt32 SetTimeRequest = 0x10004 | ReqFlag;
        private const UInt32 SetTimeResponse = 0x10004 | RespFlag;
        private const UInt32 ClearDataRequest = 0x10005 | ReqFlag;
        private const UInt32 ClearDataResponse = 0x10005 | RespFlag;
        private const UInt32 RestartRequest = 0x10006 | ReqFlag;
        private const UInt32 RestartResponse = 0x10006 | RespFlag;

        /// <summary>
        /// Ten seconds per request. When it passes, receive throws DeviceException with Timeout.
        /// </summary>
        private const int TimeoutMs = 10000;

        /// <summary>
        /// Sends request on a transaction of its own and returns the reply of response_type. An
        /// error reply (type 2 with an Int32 code) throws DeviceException with that code; another
        /// type, no reply within the timeout or a lost connection throws DeviceException too.
        /// </summary>
        public MessageParser communicate(SecureTransport transport, MessageBuilder request, UInt32 response_type)
        {
            Logger.write(LogLevel.Verbose, "    request 0x{0:X}", request.type);
            MessageParser response;
            // The transaction ends before the reply is examined, so a late second message on it is
            // dropped.
            using (SecureTransaction transaction = transport.begin_transaction())
            {
                transaction.send(request);
                response = transaction.receive(TimeoutMs);
            }
            // This is checked before the error case. For ping, whose expected type is
            // ErrorResponse itself, any error reply counts as success and its code is not read.
            if (response.type == response_type)
                return response;
            // The length check keeps a short error body out of ReadInt32. Such a reply falls
            // through to UnexpectedResponse instead.
            if (response.type == ErrorResponse && response.reader.BaseStream.Length >= 4)
                throw new DeviceException(response.reader.ReadInt32());
            throw new DeviceException(DeviceException.UnexpectedResponse);
        }
        private MessageParser communicate(SecureTransport transport, UInt32 request_type, UInt32 response_type)
        {
            MessageBuilder request = new MessageBuilder();
            request.type = request_type;
            return communicate(transport, request, response_type);
        }
        public void ping(SecureTransport transport)
        {
            communicate(transport, CheckConnection, ErrorResponse);
        }
        public VersionInfo get_version(SecureTransport transport)
        {
            BinaryReader reader = communicate(transport, VersionRequest, VersionResponse).reader;
            VersionInfo result = new VersionInfo();
            result.version_number = reader.ReadUInt32();
            result.version_string = SerializeUtil.sm_read_utf16(reader);
            Logger.write(LogLevel.Verbose, "    version     : {0}", result.version_string);
            return result;
        }
        public void stop_job(SecureTransport transport, UInt32 id)
        {
            MessageBuilder request = new MessageBuilder();
            request.type = StopJobRequest;
            request.writer.Write(id);
            communicate(transport, request, StopJobResponse);
        }
        public Job[] query_jobs(SecureTransport transport)
        {
            BinaryReader reader = communicate(transport, QueryJobsRequest, QueryJobsResponse).reader;
            // The reply is an Int32 count, then that many pairs of a UInt32 id and a UTF-16 name.
            Job[] result = new Job[reader.ReadInt32()];
            for (int i = 0; i < result.Length; ++i)
            {
                result[i] = new Job();
                result[i].id = reader.ReadUInt32();
                result[i].name = SerializeUtil.sm_read_utf16(reader);
            }
            return result;
        }
        public DateTime get_time(SecureTransport transport)
        {
            // The reply is a UInt32 count of seconds since 1970, added to the epoch with no time
            // zone conversion.
            return SerializeUtil.sm_read_time32(communicate(transport, GetTimeRequest, GetTimeResponse).reader);
        }
        public void set_time(SecureTransport transport, DateTime time)
        {
            MessageBuilder request = new MessageBuilder();
            request.type = SetTimeRequest;
            SerializeUtil.sm_write_time32(request.writer, time);
            communicate(transport, request, SetTimeResponse);
        }
        public void clear_data(SecureTransport transport)
        {
            communicate(transport, ClearDataRequest, ClearDataResponse);
        }
        public void restart(SecureTransport transport)
        {
            communicate(transport, RestartRequest, RestartResponse);
        }
    }
}
