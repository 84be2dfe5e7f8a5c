using System;
using System.Text.RegularExpressions;

namespace MELVENIX.One.Compute.Core.IdValidation
{
    public class BasicIdValidator : IIdValidator
    {
        /// <summary>
        /// Bounds each match so a long or crafted id cannot keep the regex engine busy.
        /// </summary>
        private const int RegexTimeoutInMilliseconds = 250;

        /// <summary>A regular expression requests cannot be empty or exceed 1,024 characters long and additionally cannot contain the following reserved characters:  '\', '#', '%', '+', '/', '?', and null character or characters in the range U+0000 to U+001F or U+007F to U+009F.</summary>
        public virtual ValidationResult Validate(string id)
        {
            // Null or empty throws instead of returning an invalid result, so callers must check
            // before calling.
            if (string.IsNullOrEmpty(id)) {
                throw new ArgumentException("Id can not be null or empty", nameof(id));
            }

            Exception innerException = null;
            bool result;
            try
            {
                var regexMatchTimeout = TimeSpan.FromMilliseconds(RegexTimeoutInMilliseconds);
                // Length of 1 to 1,024 characters is enforced by the quantifier; a timeout counts
                // as invalid, not as an error.
                result = Regex.IsMatch(id, "^[^\\\\\\\\#%+/?\\u0000-\\u001F\\u007F-\\u009F]{1,1024}$", RegexOptions.None, regexMatchTimeout);
            }
            catch (RegexMatchTimeoutException ex)
            {
                result = false;
                innerException = ex;
            }
            return new ValidationResult(result, 
                "The user Id must be a validly formatted string that does not exceed 1,024 characters long and additionally cannot contain the following reserved characters: '\\', '#', '%', '+', '/', '?', or control characters in the range U+0000 to U+001F or U+007F to U+009F.",
                innerException);

        }
    }
}
