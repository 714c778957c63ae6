using System.ComponentModel.DataAnnotations;

namespace ZalnoVik.Models
{
    /// <summary>
    /// One saved sample of a rider in a session; TS is seconds from the session start.
    /// </summary>
    public class WORKOUT_D
    {
        [Key]
        public long PKEY { get; set; }
        public long WORKOUT_M_PKEY { get; set; }
        public string ID_Number { get; set; }
        public string UserName { get; set; }
        public long? Time { get; set; }
        public long? Distance { get; set; }
        public long? Calories { get; set; }
        public long? WATT { get; set; }
        public long? SPEED { get; set; }
        public long? RPM { get; set; }
        public long? Pulse { get; set; }
        public long? LEVEL { get; set; }
        public long? Color { get; set; }
        public long? TS { get; set; }
        public long ISEQ { get; set; }
    }
}
