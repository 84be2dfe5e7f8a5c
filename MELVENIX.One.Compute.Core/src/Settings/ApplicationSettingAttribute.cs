/*
 * Marks a property as an application setting, optionally naming the variable it maps to; the
 * attribute is allowed only on properties.
 */
namespace MELVENIX.One.Compute.Core.Settings;

[AttributeUsage(AttributeTargets.Property)]
public class ApplicationSettingAttribute : Attribute
{
    public ApplicationSettingAttribute(string? variableName = null)
    {
        VariableName = variableName;
    }

    public string? VariableName { get; }
}
