using System;
using System.Text.RegularExpressions;

namespace MELVENIX.One.Compute.Core.IdValidation
{
    public class EmailAddressValidator : BasicIdValidator
    {
        private const int RegexTimeoutInMilliseconds = 250;

        /// <summary>A regular expression requests cannot be empty or exceed 1,024 characters long and additionally cannot contain the following reserved characters:  '\', '#', '%', '+', '/', '?', and null character or characters in the range U+0000 to U+001F or U+007F to U+009F.</summary>
        public override ValidationResult Validate(string id)
        {
            // The basic character and length rules run first; only an id that passes them is
            // checked as an email address.
            var basicValidation = base.Validate(id);
            if (!basicValidation.IsValid)
                return basicValidation;

            Exception exception = null;
            bool result;
            try
            {
                var regexMatchTimeout = TimeSpan.FromMilliseconds(RegexTimeoutInMilliseconds);
                // Case insensitive; the domain is either a bracketed dotted IPv4 literal or dotted
                // labels.
                result = Regex.IsMatch(id, "^(?(\")(\".+?(?<!\\\\)\"@)|(([0-9a-z]((\\.(?!\\.))|[-!#\\$%&'\\*\\+/=\\?\\^`\\{\\}\\|~\\w])*)(?<=(?:[0-9a-z]|[^\\x20-\\x7E]))@))(?(\\[)(\\[(\\d{1,3}\\.){3}\\d{1,3}\\])|(([0-9a-z][-\\w]*[0-9a-z]*\\.)+[a-z0-9][\\-a-z0-9]{0,22}[a-z0-9]))$", RegexOptions.IgnoreCase, regexMatchTimeout);
            }
            catch (RegexMatchTimeoutException ex)
            {
                result = false;
                exception = ex;
            }
            return new ValidationResult(result,
                "The user Id must be a validly formatted email address that does not exceed 1,024 characters long and additionally cannot contain the following reserved characters: '\\', '#', '%', '+', '/', '?', or control characters in the range U+0000 to U+001F or U+007F to U+009F.",
                exception);

        }
    }
}
