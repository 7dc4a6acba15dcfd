/*
 * Response envelope holding a code, a payload and a message; the shown callers read only data.
 */
namespace Pomelo.CodeSign.Requester
{
    public class ApiResult<T>
    {
        public int code { get; set; }
        public T data { get; set; }
        public string msg { get; set; }
    }
}
