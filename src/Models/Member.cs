using System;

namespace ZalnoVik.Models
{
    /// <summary>
    /// One rider: the roster entry and the latest reading of its bike. Not stored.
    /// </summary>
    public class Member
    {
        public string ID_Number { get; set; }
        public string UserName { get; set; }
        public int? Time { get; set; }
        public int? Distance { get; set; }
        public int? Calories { get; set; }
        public int? WATT { get; set; }
        public int? SPEED { get; set; }
        public int? RPM { get; set; }
        public int? Color { get; set; }
        public int? LEVEL { get; set; }
        public int? Pulse { get; set; }
        public TimeSpan? TS { get; set; }
        public int? NO { get; set; }

        /// <summary>
        /// Drops the readings before a new session; the ID and the name stay.
        /// </summary>
        public void Clear()
        {
            Time = null;
            Distance = null;
            Calories = null;
            WATT = null;
            SPEED = null;
            RPM = null;
            Color = null;
            LEVEL = null;
            Pulse = null;
            TS = null;
        }
    }
}
