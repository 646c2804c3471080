/*
 * Wraps a response payload of any type in a single Data property, which holds default(T) until it
 * is set.
 */
namespace CheopsWorkerService.Models
{
    public class SyvetiaApiResponse<T>
    {
        public T Data { get; set; }
    }
}
