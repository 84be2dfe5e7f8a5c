/*
 * Lets a Json.NET JObject be read and written as strings. The wrapper keeps the caller's object
 * itself, so every write shows up in that object at once. Reads convert tokens with ToString, so a
 * non-string value comes back as its JSON text.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace MELVENIX.One.Compute.Core.FlowModel
{
    /// <summary>
    /// A name and its string value.
    /// </summary>
    public class Property
    {
        public Property(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public string Value { get; }
    }

    /// <summary>
    /// String view over the JSON object that holds a flow model object's properties.
    /// </summary>
    public class PropertyContainer : IPropertyContainer
    {
        private readonly JObject properties;

        public PropertyContainer(JObject properties)
        {
            this.properties = properties;
        }

        public string this[string propertyName]
        {
            // Gives null for a missing name, and so loses the found flag that TryGetValue reports.
            get => TryGetValue(propertyName, out var value) ? value : null;
            // Replaces any existing value under the name.
            set => properties[propertyName] = value;
        }

        public void Add(string propertyName, string propertyValue)
        {
            // Unlike the indexer, this throws when the name already exists, because JObject.Add
            // rejects duplicates.
            properties.Add(propertyName, propertyValue);
        }

        public bool TryGetValue(string propertyName, out string propertyValue)
        {
            var found = properties.TryGetValue(propertyName, out var token);
            propertyValue = found ? token?.ToString() : null;
            return found;
        }

        public IEnumerator<Property> GetEnumerator()
        {
            // Lazy: the JObject is read as it stands when the enumeration runs, not when
            // GetEnumerator is called.
            return properties.Properties().Select(p => new Property(p.Name, p.Value.ToString())).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
