/*
 * A string-keyed, string-valued property bag that can also be enumerated as Property entries.
 */
using System.Collections.Generic;

namespace MELVENIX.One.Compute.Core.FlowModel {
    public interface IPropertyContainer : IEnumerable<Property> {
        void Add(string propertyName, string propertyValue);
        string this[string propertyName] { get; set; }
        bool TryGetValue(string propertyName, out string propertyValue);
    }
}
