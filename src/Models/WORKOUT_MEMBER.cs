using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZalnoVik.Models
{
    /// <summary>
    /// A rider of one session.
    /// </summary>
    public class WORKOUT_MEMBER
    {
        [Key]
        public long PKEY { get; set; }
        public long WORKOUT_M_PKEY { get; set; }
        public string ID_Number { get; set; }
        public string UserName { get; set; }

        /// <summary>
        /// ID and name as the comparison picker shows them.
        /// </summary>
        [NotMapped]
        public string DispName
        {
            get { return ID_Number + "." + UserName; }
        }
    }
}
