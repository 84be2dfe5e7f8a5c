/*
 * Abstract base for platform API error details: it holds an HTTP status code, a status description
 * and an optional message, all set once through the protected constructor that subclasses call.
 */
namespace MELVENIX.One.Compute.Core.PlatformClient.ApiErrors;

public abstract class ApiErrorInfo
{
    protected ApiErrorInfo(int statusCode, string statusDescription, string? message = null)
    {
        StatusCode = statusCode;
        StatusDescription = statusDescription;
        Message = message;
    }

    public int StatusCode { get; }

    public string StatusDescription { get; }

    public string? Message { get; }
}
