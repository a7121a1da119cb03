/*
 * Holds one scheduled bell: an on/off flag, a tone index checked against NumTones, and a time of
 * day stored as hour and minute with a minute-of-day view over them.
 */
using System;

namespace Selnenia.Device.FaceAccess
{
    public class Bell
    {
        private int tone_;

        public static int NumTones { get { return 5; } }

        public bool enabled
        {
            get; set;
        }
        public int tone
        {
            get { return tone_; }
            set
            {
                // Valid tones are 0 through 4; a rejected value leaves the current tone unchanged.
                if (value < 0 || value >= NumTones) { throw new ArgumentOutOfRangeException("value"); }
                tone_ = value;
            }
        }
        public int hour
        {
            get; set;
        }
        public int minute
        {
            get; set;
        }
        public int time_in_minutes
        {
            get { return hour * 60 + minute; }
            set
            {
                if (value < 0 || value >= 1440) { throw new ArgumentOutOfRangeException("value"); }
                hour = value / 60;
                minute = value % 60;
            }
        }
    }
}
