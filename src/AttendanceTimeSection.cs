/*
 * Describes a daily time window with an on/off flag and an attendance status. The start and end
 * are kept as separate hour and minute properties; the minute-of-day properties compute from them
 * and, when set, write back into them.
 */
using System;

namespace Selnenia.Device.FaceAccess
{
    public class AttendanceTimeSection
    {
        public bool enabled
        {
            get; set;
        }
        public AttendanceStatus status
        {
            get; set;
        }
        public int start_hour
        {
            get; set;
        }
        public int start_minute
        {
            get; set;
        }
        public int end_hour
        {
            get; set;
        }
        public int end_minute
        {
            get; set;
        }
        public int start_time_in_minutes
        {
            get { return start_hour * 60 + start_minute; }
            set
            {
                if (value < 0 || value >= 1440) { throw new ArgumentOutOfRangeException("value"); }
                // Splits minutes since midnight, for example 545 into hour 9 and minute 5;
                // out-of-range values throw before either part changes.
                start_hour = value / 60;
                start_minute = value % 60;
            }
        }
        public int end_time_in_minutes
        {
            get { return end_hour * 60 + end_minute; }
            set
            {
                if (value < 0 || value >= 1440) { throw new ArgumentOutOfRangeException("value"); }
                end_hour = value / 60;
                end_minute = value % 60;
            }
        }
    }
}
