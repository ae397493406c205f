/*
 * Outcome of an operation without a value: success exactly when Error is null, so
 * default(XResult), as returned by SuccessInstance, counts as success. FromResult builds the
 * generic XResult<T>. The CallWithValueOrPropegateError helpers convert a result into
 * XResult<TValue>: on success they wrap the given value, on failure they carry the same error
 * object. The callback receives that result, and its return value is passed back.
 */
using System;

namespace BrisaTec
{
    public struct XResult
    {
        public readonly XResultError Error;

        public bool Success
        {
            get { return Error == null; }
        }

        public bool IsFaulted
        {
            get { return Error != null; }
        }

        public static XResult FromError(string error)
        {
            return FromError(new XResultError(error));
        }

        public static XResult FromError(XResultError error)
        {
            return new XResult(error);
        }

        public static XResult<T> FromResult<T>(T result)
        {
            return new XResult<T>(result);
        }

        public XResult(XResultError error)
        {
            Error = error;
        }

        public override string ToString()
        {
            if (Error == null)
            {
                return string.Format("XResult()");
            }
            return string.Format("XResult({0})", Error.ErrorMsg);
        }

        public static XResult SuccessInstance
        {
            get { return default(XResult); }
        }

        /// <summary>
        /// Example: a failed result with error E and value 5 passes the callback an
        /// XResult&lt;TValue&gt; whose Error is E and whose value is not set.
        /// </summary>
        public static TResult CallWithValueOrPropegateError<TValue, TResult>(XResult result, TValue value,
            Func<XResult<TValue>, TResult> callback)
        {
            if (result.Success)
            {
                return callback(FromResult(value));
            }
            return callback(XResult<TValue>.FromError(result.Error));
        }

        /// <summary>
        /// Same as above but for a generic source result; its payload is ignored.
        /// </summary>
        public static TResult CallWithValueOrPropegateError<TUnused, TValue, TResult>(XResult<TUnused> result, TValue value,
            Func<XResult<TValue>, TResult> callback)
        {
            if (result.Success)
            {
                return callback(FromResult(value));
            }
            return callback(XResult<TValue>.FromError(result.Error));
        }
    }
}
