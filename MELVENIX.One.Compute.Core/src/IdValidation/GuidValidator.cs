/*
 * Checks that an id is written as a GUID: 32 hex digits grouped 8-4-4-4-12, case-insensitive, with
 * optional hyphens and an optional brace or parenthesis at each end. Null or empty input throws. A
 * regex timeout is reported as invalid and carries the timeout exception.
 */
using System;
using System.Text.RegularExpressions;

namespace MELVENIX.One.Compute.Core.IdValidation
{
    public class GuidValidator : IIdValidator
    {
        /// <summary>
        /// Caps each match attempt; a longer match throws RegexMatchTimeoutException, which is
        /// caught below.
        /// </summary>
        private const int RegexTimeoutInMilliseconds = 250;

        /// <summary>Validates ids like this  { 94fbbe5b - 02a4 - 43f1 - a54b - 0afda87f112a }</summary>
        public ValidationResult Validate(string id)
        {
            if (string.IsNullOrEmpty(id)) {
                throw new ArgumentException("Id can not be null or empty", nameof(id));
            }

            Exception innerException = null;
            bool result;
            try
            {
                var regexMatchTimeout = TimeSpan.FromMilliseconds(RegexTimeoutInMilliseconds);
                // Example: 94fbbe5b02a443f1a54b0afda87f112a and
                // {94FBBE5B-02A4-43F1-A54B-0AFDA87F112A} both match, because each hyphen is
                // optional and IgnoreCase accepts either letter case.
                result = Regex.IsMatch(id, @"^[{(]?[0-9A-F]{8}[-]?([0-9A-F]{4}[-]?){3}[0-9A-F]{12}[)}]?$",
                    RegexOptions.IgnoreCase, regexMatchTimeout);
            }
            catch (RegexMatchTimeoutException ex)
            {
                result = false;
                innerException = ex;
            }

            return new ValidationResult(result, "The ID must be a validly formatted GUID", innerException);
        }
    }
}
