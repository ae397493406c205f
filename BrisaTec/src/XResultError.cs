/*
 * Error types for XResult: a base class holding a message and subclasses that build it.
 * XResultErrorArgumentNull gives "name is null", XResultErrorCode<T> keeps the code, and
 * XResultErrorHttp keeps the status as "Http 404". ToString prefixes the runtime type name, giving
 * XResultErrorHttp(Http 404).
 */
namespace BrisaTec
{
    public class XResultError
    {
        public string ErrorMsg;

        public XResultError()
        {
        }

        public XResultError(string errorMsg)
        {
            ErrorMsg = errorMsg;
        }

        public override string ToString()
        {
            return string.Format("{0}({1})", GetType().Name, ErrorMsg);
        }
    }

    public class XResultErrorArgumentNull : XResultError
    {
        public XResultErrorArgumentNull(string argumentName)
            : base(string.Format("{0} is null", argumentName))
        {
        }
    }

    public class XResultErrorCode<T> : XResultError
    {
        public T ErrorCode;

        public XResultErrorCode(T errorCode)
            : base(string.Format("ErroCode: {0}", errorCode))
        {
            ErrorCode = errorCode;
        }
    }

    public class XResultErrorHttp : XResultError
    {
        public readonly int StatusCode;

        public XResultErrorHttp(int statusCode)
            : base(string.Format("Http {0}", statusCode))
        {
            StatusCode = statusCode;
        }
    }
}
