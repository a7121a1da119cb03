namespace Selnenia.Device.Common
{
    using System;

    /// <summary>
    /// A job running on the terminal, as query_jobs lists it and stop_job names it.
    /// </summary>
    public class Job
    {
        public UInt32 id;
        public String name;
    }
}
