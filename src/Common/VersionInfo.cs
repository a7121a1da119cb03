namespace Selnenia.Device.Common
{
    using System;

    public class VersionInfo
    {
        public UInt32 version_number;
        /// <summary>
        /// Dot-separated, such as "2.1.5200".
        /// </summary>
        public String version_string;
    }
}
