/*
 * Status codes with fixed numbers, so an integer code casts straight to its member; for example, 5
 * becomes NotFound. No converter is attached, so Json.NET writes these values as numbers.
 */
namespace Miletia.AndroidDevicesManagement.gapi.models
{
    public enum RpcCode
    {
        Ok = 0,
        Cancelled = 1,
        Unknown = 2,
        InvalidArgument = 3,
        DeadlineExceeded = 4,
        NotFound = 5,
        AlreadyExist = 6,
        PermissionDenied = 7,
        ResourceExhausted = 8,
        FailedPrecondition = 9,
        Aborted = 10,
        OutOfRange = 11,
        Unimplemented = 12,
        Internal = 13,
        Unavailable = 14,
        DataLoss = 15,
        Unauthenticated = 16
    }
}
