/*
 * A sale: its Id, customer Id, decimal amount and originating app name.
 */
namespace DaltaLix.Models
{
    public class Invoice
    {
        public int Id { get; set; }
        public int CustomerId { get; set; }
        public decimal Amount { get; set; }
        public string ClientApp { get; set; }
    }
}
