using System.Net;

namespace Miletia.Common.Api
{
    /// <summary>
    /// Represents a response without a model.
    /// </summary>
    public class Response
    {
        /// <summary>
        /// Gets the HTTP status codes.
        /// </summary>
        public HttpStatusCode StatusCode { get; }
        /// <summary>
        /// Gets the value wether there is an error or not.
        /// </summary>
        public bool IsError { get; }
        /// <summary>
        /// Gets the value specific of the error.
        /// </summary>
        public IApiError Error { get; }

        /// <summary>
        /// Parametrized constructor that initializes the instance.
        /// </summary>
        /// <param name="statusCode">The HTTP status code of the request</param>
        /// <param name="succeed">The value wether there is an error</param>
        /// <param name="error">The error if any</param>
        public Response(HttpStatusCode statusCode, bool succeed = true, IApiError error = null)
        {
            this.StatusCode = statusCode;
            // The flag is stored inverted, so a response built with only a status code counts as a
            // success.
            this.IsError = !succeed;
            this.Error = error;
        }
    }

    /// <summary>
    /// Represents a response with a model.
    /// </summary>
    public sealed class Response<T>: Response
    {
        /// <summary>
        /// Gets the response model.
        /// </summary>
        public T Model { get; }

        /// <summary>
        /// Parametrized constructor that initializes the instance.
        /// </summary>
        public Response(HttpStatusCode statusCode, in T model) : base(statusCode)
        {
            // This constructor always marks the response as a success with no error; failures go
            // through the other overload.
            this.Model = model;
        }

        /// <summary>
        /// Parametrized constructor that initializes the instance.
        /// </summary>
        /// <param name="statusCode">The HTTP status code of the request</param>
        /// <param name="succeed">The value wether there is an error or not.</param>
        /// <param name="error">The error if any</param>
        /// <exception cref="System.ApplicationException">Throw when the model contained in response is not nullable</exception>
        public Response(HttpStatusCode statusCode, bool succeed, IApiError error = null) : base(statusCode, succeed, error)
        {
            // A model-less response leaves Model at default(T), so T must be able to hold null; a
            // plain value type would give a default that looks like real data.
            if (typeof(T).IsValueType && System.Nullable.GetUnderlyingType(typeof(T)) == null)
            {
                throw new System.ApplicationException("The type " + typeof(T).Name + " is not nullable, it is not usable as response model");
            }
        }
    }
}
