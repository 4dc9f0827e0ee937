/*
 * Describes a company, its contact and tax details, and the fiscal years from which callers pick
 * one by Id.
 */
using System.Collections.Generic;

namespace DaltaLix.Models
{
    public class Company
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string TaxNumber { get; set; }
        public List<FiscalYear> FiscalYears { get; set; }
    }
}
