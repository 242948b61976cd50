/*
 * Success-or-error value returned by the packet checks instead of throwing. Failure is the
 * negation of Success, and Error is null on success.
 */
namespace Garverel.Reader.Core.Models
{
    public class Result<T> : Result
    {
        public T Value { get; }

        protected Result(T value, bool success, string error) : base(success, error)
        {
            Value = value;
        }

        public static Result<T> Ok(T value)
        {
            return new Result<T>(value, true, null);
        }

        /// <summary>
        /// Hides the base Fail so typed callers get Result&lt;T&gt; back; Value is default(T),
        /// which is null for reference types.
        /// </summary>
        public static new Result<T> Fail(string error)
        {
            return new Result<T>(default(T), false, error);
        }
    }

    public class Result
    {
        public bool Success { get; }
        public bool Failure => !Success;
        public string Error { get; }

        protected Result(bool success)
        {
            Success = success;
        }

        protected Result(bool success, string error) : this(success)
        {
            Error = error;
        }

        public static Result Fail(string error)
        {
            return new Result(false, error);
        }

        public static Result Ok()
        {
            return new Result(true);
        }
    }
}
