// Replacement of HslCommunication's OperateResult, written from this project's callers: the outcome
// of one call, with its message and, for reads, its content.
namespace HslCommunication
{
    public class OperateResult
    {
        public bool IsSuccess { get; set; }

        public string Message { get; set; }
    }

    public class OperateResult<T> : OperateResult
    {
        public T Content { get; set; }
    }
}
