/*
 * Outcome of an operation with a value of type T, a success exactly when Error is null. Reading
 * Result on a failure throws XResultFaultedException, so check Success or IsFaulted first.
 * default(XResult<T>) and construction with a null error both count as success holding default(T).
 */
namespace BrisaTec
{
    public struct XResult<T>
    {
        public readonly XResultError Error;
        private readonly T _Result;

        public bool Success
        {
            get { return Error == null; }
        }

        public bool IsFaulted
        {
            get { return Error != null; }
        }

        public T Result
        {
            get
            {
                if (IsFaulted)
                {
                    throw new XResultFaultedException(Error);
                }

                return _Result;
            }
        }

        public static XResult<T> FromError(string error)
        {
            return XResult<T>.FromError(new XResultError(error));
        }

        public static XResult<T> FromError(XResultError error)
        {
            return new XResult<T>(error);
        }

        public XResult(T result)
        {
            _Result = result;
            Error = null;
        }

        public XResult(XResultError error)
        {
            _Result = default(T);
            Error = error;
        }

        public override string ToString()
        {
            if (Error == null)
            {
                // Shows the type and either the value or the error message, such as
                // XResult<System.Int32>(R:5).
                return string.Format("XResult<{0}>(R:{1})", typeof(T), _Result);
            }
            return string.Format("XResult<{0}>(E:{1})", typeof(T), Error.ErrorMsg);
        }
    }
}
