using System;
using System.ComponentModel.DataAnnotations;

namespace ZalnoVik.Models
{
    /// <summary>
    /// One session: its course, start and length in seconds.
    /// </summary>
    public class WORKOUT_M
    {
        [Key]
        public long PKEY { get; set; }
        public long CourseM_PKEY { get; set; }
        public DateTime NDATE { get; set; }
        public long TOTAL_TIME { get; set; }
    }
}
