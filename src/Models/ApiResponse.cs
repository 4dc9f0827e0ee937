/*
 * Generic wrapper holding one payload of type T in its data property.
 */
namespace DaltaLix.Models
{
    public class ApiResponse<T>
    {
        public T data { get; set; }
    }
}
