namespace Selnenia.Device.Util
{
    using System;
    using System.IO;
    using System.Text;

    /// <summary>
    /// Field encodings shared by the messages. Strings and blobs are a UInt32 byte length and
    /// then the bytes; a null string or array is written as length 0 and read back empty. Times
    /// are UInt32 seconds since 1970-01-01.
    /// </summary>
    public static class SerializeUtil
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1);

        public static byte[] sm_read_binary(BinaryReader reader)
        {
            return reader.ReadBytes((int)reader.ReadUInt32());
        }
        public static void sm_write_binary(BinaryWriter writer, byte[] data)
        {
            if (data == null) data = new byte[0];
            writer.Write((UInt32)data.Length);
            writer.Write(data);
        }
        public static String sm_read_utf16(BinaryReader reader)
        {
            return Encoding.Unicode.GetString(sm_read_binary(reader));
        }
        public static void sm_write_utf16(BinaryWriter writer, String value)
        {
            sm_write_binary(writer, value == null ? null : Encoding.Unicode.GetBytes(value));
        }
        public static String sm_read_utf8(BinaryReader reader)
        {
            return Encoding.UTF8.GetString(sm_read_binary(reader));
        }
        public static void sm_write_utf8(BinaryWriter writer, String value)
        {
            sm_write_binary(writer, value == null ? null : Encoding.UTF8.GetBytes(value));
        }
        public static DateTime sm_read_time32(BinaryReader reader)
        {
            return Epoch.AddSeconds(reader.ReadUInt32());
        }
        public static void sm_write_time32(BinaryWriter writer, DateTime time)
        {
            writer.Write((UInt32)(time - Epoch).TotalSeconds);
        }
    }
}
