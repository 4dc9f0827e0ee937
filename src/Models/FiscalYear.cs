/*
 * One fiscal year: an Id, a label, and each bound both as a DateTime and as a display string.
 */
using System;

namespace DaltaLix.Models
{
    public class FiscalYear
    {
        public int Id { get; set; }
        public string FiscalYear1 { get; set; }
        public DateTime StartDate { get; set; }
        public string StartCustomDate { get; set; }
        public DateTime EndDate { get; set; }
        public string EndCustomDate { get; set; }
    }
}
