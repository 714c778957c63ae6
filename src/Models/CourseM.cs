using System.ComponentModel.DataAnnotations;

namespace ZalnoVik.Models
{
    /// <summary>
    /// A course slot.
    /// </summary>
    public class CourseM
    {
        [Key]
        public long PKEY { get; set; }
        public string CourseName { get; set; }
    }
}
