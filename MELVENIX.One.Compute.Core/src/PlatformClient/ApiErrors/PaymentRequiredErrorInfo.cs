/*
 * Describes a 402 Payment Required API error. The status code and description are fixed, and the
 * caller gives one of two decline reasons and an optional message.
 */
using System.Net;

namespace MELVENIX.One.Compute.Core.PlatformClient.ApiErrors;

public class PaymentRequiredErrorInfo : ApiErrorInfo
{
    public PaymentRequiredErrorInfo(Reason declineReason, string? message = null)
        : base((int)HttpStatusCode.PaymentRequired, "PaymentRequired", message)
    {
        DeclineReason = declineReason;
    }

    public Reason DeclineReason { get; }

    public enum Reason
    {
        NoCredit,
        StorageExpired
    }
}
