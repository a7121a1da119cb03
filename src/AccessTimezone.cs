using System;

namespace Selnenia.Device.FaceAccess
{
    /// <summary>
    /// One day of one access timezone: the minutes of the day in which access is allowed, and the
    /// verification it asks for then.
    /// </summary>
    public class AccessTimezone
    {
        public enum Day
        {
            Sunday = 0,
            Monday = 1,
            Tuesday = 2,
            Wednesday = 3,
            Thursday = 4,
            Friday = 5,
            Saturday = 6,
        }

        public int Timezone { get; set; }
        public Day Weekday { get; set; }
        public int StartTime { get; set; }
        public int EndTime { get; set; }
        public TzVerifyMode Verification { get; set; }
    }
}
