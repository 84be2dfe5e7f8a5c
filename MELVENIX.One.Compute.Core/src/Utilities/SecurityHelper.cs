/*
 * Hides the signature in a blob container URL so the URL can be written to logs.
 */
using System.Text.RegularExpressions;

namespace MELVENIX.One.Compute.Core.Utilities;

public static class SecurityHelper
{
	internal const string RedactedStringIndicator = "[redacted]";

	public static string CreateLogSafeBlobContainerUrl(string blobContainerUrl)
	{
		if (string.IsNullOrEmpty(blobContainerUrl)) throw new ArgumentNullException(nameof(blobContainerUrl));

		// data source is trusted, no risk for ReDoS
		var signatureRegex = new Regex(@"(\&sig=.{4}).*$");
		// This keeps "&sig=" and four characters, then replaces the rest of the string, later
		// parameters included. For example, "...&sig=abcdXYZ&se=1" becomes
		// "...&sig=abcd[redacted]".
		blobContainerUrl = signatureRegex.Replace(blobContainerUrl, "$1" + RedactedStringIndicator, 1);

		return blobContainerUrl;
	}
}
