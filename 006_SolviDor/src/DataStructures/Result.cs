/*
 * An immutable success-or-failure holder. Ok stores a value, Fail stores an error with default(T),
 * and the implicit bool lets callers write if (result).
 */
namespace SolviDor.DataStructures
{
    public class Result<T>
    {
        public bool Success { get; }
        public bool Failure => !Success;
        public string Error { get; }
        public T        Value       { get; }


        /// <summary>
        /// Protected so that subclasses such as HttpResult can add fields while reusing these three
        /// properties.
        /// </summary>
        protected Result(bool success, T value, string error = null)
        {
            Success = success;
            Error = error;
            Value = value;
        }

        public static Result<T> Ok(T value) => new Result<T>(true, value, null);
        public static Result<T> Fail(string error) => new Result<T>(false, default, error);

        // Implicit conversion to bool for convenience
        public static implicit operator bool(Result<T> r) => r.Success;
    }

}
