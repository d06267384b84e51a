/*
 * Extends Result<T> with an HTTP status code. Success factories carry a value and a null error.
 * Failure factories carry default(T) and an error text, each paired with a fixed status.
 */
using System.Net;

namespace SolviDor.DataStructures
{
    public class HttpResult<T> : Result<T>
    {
        public HttpStatusCode StatusCode { get; }

        /// <summary>
        /// Being private, the constructor can only be reached through the factories, so StatusCode
        /// always matches the chosen outcome.
        /// </summary>
        private HttpResult(bool success, T value, HttpStatusCode status, string error = null)
            : base(success, value, error)
        {
            StatusCode = status;
        }

        public static HttpResult<T> Ok(T value) => new HttpResult<T>(true, value, HttpStatusCode.OK, null);
        public static HttpResult<T> Created(T value) => new HttpResult<T>(true, value, HttpStatusCode.Created, null);
        public static HttpResult<T> BadRequest(string error) => new HttpResult<T>(false, default, HttpStatusCode.BadRequest, error);
        /// <summary>
        /// Failure factories other than BadRequest fill in a default message when none is passed.
        /// </summary>
        public static HttpResult<T> NotFound(string error = "Not found") => new HttpResult<T>(false, default, HttpStatusCode.NotFound, error);
        public static HttpResult<T> Unauthorized(string error = "Unauthorized") => new HttpResult<T>(false, default, HttpStatusCode.Unauthorized, error);
        public static HttpResult<T> InternalError(string error = "Internal server error") => new HttpResult<T>(false, default, HttpStatusCode.InternalServerError, error);
    }
}
