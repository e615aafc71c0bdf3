/*
 * Plain IApiError holding an error message and an optional stack trace.
 */
namespace Miletia.Common.Api
{
    public class ApiError : IApiError
    {
        public string Message { get; set; }

        public string StackTrace { get; set; }
    }
}
