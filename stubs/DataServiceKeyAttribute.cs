// Stand-in for System.Data.Services.Common.DataServiceKeyAttribute, an outside attribute that no
// served package holds: it only names the key properties of an entity type.
namespace System.Data.Services.Common
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class DataServiceKeyAttribute : Attribute
    {
        public DataServiceKeyAttribute(params string[] keyNames)
        {
            KeyNames = keyNames;
        }

        public string[] KeyNames { get; }
    }
}
