/*
 * Describes a 403 Forbidden API error. The status code and description are fixed in the base call,
 * and the caller supplies one of three decline reasons and an optional message.
 */
using System.Net;

namespace MELVENIX.One.Compute.Core.PlatformClient.ApiErrors;

public class ForbiddenErrorInfo : ApiErrorInfo
{
    public ForbiddenErrorInfo(Reason declineReason, string? message = null)
        : base((int)HttpStatusCode.Forbidden, "Forbidden", message)
    {
        DeclineReason = declineReason;
    }

    public Reason DeclineReason { get; }

    public enum Reason
    {
        NoApplicationAccess,
        UserNotConnectedToAccount,
        AccountNotPresent
    }
}
