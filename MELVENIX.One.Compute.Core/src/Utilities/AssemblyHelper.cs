using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;

namespace MELVENIX.One.Compute.Core.Utilities;

public static class AssemblyHelper
{
	/// <summary>
	/// Gets a list of the assemblies referenced by this assembly.
	/// </summary>
	/// <returns>A list of the assemblies that are referenced by the current assembly.</returns>
	public static IEnumerable<Assembly> GetReferences(this Assembly assembly)
	{
		// Each referenced assembly is loaded as the sequence is enumerated, so a missing reference
		// throws during enumeration, not when this method returns.
		return assembly
			.GetReferencedAssemblies()
			.Select(Assembly.Load);
	}

	/// <summary>
	/// Gets the version and build number as string.
	/// </summary>
	public static string? GetVersionString(this Assembly assembly)
	{
		return GetVersionString(assembly, "{0}.{1}.{2}");
	}

	/// <summary>
	/// Generates a string representing the type name.
	/// For example
	/// MyNamespace.MyType`1[[OtherNamespace.OtherType, OtherAssembly, Version=1.2.3.4, Culture=neutral, PublicKeyToken=abcdef]]
	/// would be returned as
	/// MyNamespace.MyType`1[OtherNamespace.OtherType]
	/// </summary>
	public static string LogSourceGenerator(Type type)
	{
		var result = type.FullName;

		// FullName can be null for open generic parameters, which the null-forgiving operator does
		// not guard against.
		if (Regex.IsMatch(result!, ".*`1\\[\\[.*\\]\\]"))
		{
			// Only single-argument generics are rewritten; the assembly-qualified argument is
			// reduced to its type name and wrapped in angle brackets.
			result = Regex.Replace(result!,
				"(?<typeName>.*)`1\\[\\[(?<genericTypeName>.*),.*, Version=.*, Culture=.*, PublicKeyToken=.*\\]\\]", "${typeName}<${genericTypeName}>", RegexOptions.Compiled);
		}

		return result;
	}

	/// <summary>
	/// Gets the version as string.
	/// </summary>
	private static string? GetVersionString(this Assembly assembly, string formatString)
	{
		if (assembly is null)
			return null;

		var version = assembly.GetName().Version!;

		return string.Format(CultureInfo.InvariantCulture, formatString, version.Major, version.Minor, version.Build, version.Revision);
	}
}
