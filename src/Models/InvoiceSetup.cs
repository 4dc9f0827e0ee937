/*
 * Invoice setup read from the server, carrying only a prefix string.
 */
namespace DaltaLix.Models
{
    public class InvoiceSetup
    {
        public string Prefix { get; set; }
    }
}
