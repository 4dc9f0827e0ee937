/*
 * Pairs a customer's numeric Id with its name.
 */
namespace DaltaLix.Models
{
    public class Customer
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
