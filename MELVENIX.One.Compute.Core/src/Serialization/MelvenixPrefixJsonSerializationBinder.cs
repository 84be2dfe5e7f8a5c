/*
 * Json.NET binder that swaps assembly and type name prefixes. When writing, names starting with
 * the MELVENIX prefix are written with the OBBEBEX prefix. When reading, the replacement is
 * reversed so the types load from these assemblies.
 */
using Newtonsoft.Json.Serialization;

namespace MELVENIX.One.Compute.Core.Serialization
{
    public class MelvenixPrefixJsonSerializationBinder : ISerializationBinder
    {
        const string MelvenixPrefix = "MELVENIX.One.Compute.Core";
        const string ObbebexPrefix = "OBBEBEX.One.Compute.Core";

        public void BindToName(Type serializedType, out string assemblyName, out string typeName)
        {
            assemblyName = serializedType.Assembly.GetName().Name.Replace(MelvenixPrefix, ObbebexPrefix);
            typeName = serializedType.FullName?.Replace(MelvenixPrefix, ObbebexPrefix);
        }

        public Type BindToType(string? assemblyName, string typeName)
        {
            var convertedAssemblyName = assemblyName?.Replace(ObbebexPrefix, MelvenixPrefix);
            // This builds an assembly-qualified "Type, Assembly" name for Type.GetType; a name
            // that cannot be resolved throws InvalidOperationException instead of returning null.
            return Type.GetType(typeName.Replace(ObbebexPrefix, MelvenixPrefix) + ", " + convertedAssemblyName)
                ?? throw new InvalidOperationException();
        }
    }
}
