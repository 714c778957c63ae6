using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZalnoVik.Models
{
    /// <summary>
    /// One section of a course: its heart-rate zone, length in seconds and music file.
    /// </summary>
    public class CourseD
    {
        [Key]
        public long PKEY { get; set; }
        public long CourseM_PKEY { get; set; }
        public long SECTION { get; set; }
        public long HR_Zone { get; set; }
        public long TIMER { get; set; }
        public string FILENAME { get; set; }

        /// <summary>
        /// TIMER as a time span.
        /// </summary>
        [NotMapped]
        public TimeSpan TimerTimesp
        {
            get { return TimeSpan.FromSeconds(TIMER); }
            set { TIMER = (long)value.TotalSeconds; }
        }

        /// <summary>
        /// The zone combo box's index: zone 1 is index 0.
        /// </summary>
        [NotMapped]
        public int vHR_Zone
        {
            get { return (int)HR_Zone - 1; }
            set { HR_Zone = value + 1; }
        }

        [NotMapped]
        public string TimeLine { get; set; }

        [NotMapped]
        public long Idx { get; set; }

        [NotMapped]
        public TimeSpan TS_TimerLine { get; set; }
    }
}
