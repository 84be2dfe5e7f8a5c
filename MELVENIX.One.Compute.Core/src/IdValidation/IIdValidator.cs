/*
 * Checks one id string and reports the outcome as a ValidationResult.
 */
namespace MELVENIX.One.Compute.Core.IdValidation
{
    public interface IIdValidator
    {
        ValidationResult Validate(string id);
    }
}
