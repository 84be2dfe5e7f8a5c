/*
 * Holds free-form JSON properties in a JObject, which is the serialized data member. They are
 * exposed three ways: a PropertyContainer wrapper, a string indexer, and a deflate-compressed byte
 * form. The wrapper has to be rebuilt whenever the JObject is replaced, which happens in the
 * constructor, after deserialization and in UpdateProperties. Setting PropertiesContent
 * decompresses the bytes and replaces the whole property set.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MELVENIX.One.Compute.Core.FlowModel
{
    [DataContract]
    public abstract class FlowModelObject
    {
        /// <summary>
        /// Holds the last bytes assigned through PropertiesContent or copied by
        /// UpdateProperties(FlowModelObject). The getter does not read it and compresses the
        /// current properties instead.
        /// </summary>
        private byte[] propertiesContent;

        [DataMember]
        private JObject properties;

        protected FlowModelObject()
            : this(new JObject())
        {
        }

        protected FlowModelObject(JObject properties)
        {
            this.properties = properties;
            Properties = new PropertyContainer(this.properties);
        }

        [DataMember]
        public int BatchNumber { get; set; }

        public IPropertyContainer Properties { get; private set; }

        /// <summary>
        /// Properties as deflate-compressed JSON, built from the current properties on each read.
        /// </summary>
        public byte[] PropertiesContent
        {
            get => GetWorkItemPropertiesAsContent();

            set
            {
                propertiesContent = value;
                UpdateProperties(ExtractWorkItemPropertiesAsJson());
            }
        }

        [DataType(DataType.Text)]
        public string this[string property]
        {
            get
            {
                // A missing key gives null. A present key gives the token's string form, so a
                // nested object comes back as JSON text.
                return properties.ContainsKey(property) ? properties[property]?.ToString() : null;
            }

            set
            {
                // Adds or replaces the key in the JObject that the data member holds.
                properties[property] = value;
            }
        }

        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            // Data-contract deserialization does not run constructors, so without this step
            // Properties would stay null.
            Properties = new PropertyContainer(properties);
        }

        internal JObject GetProperties()
        {
            return properties;
        }

        protected void UpdateProperties(string json)
        {
            json ??= string.Empty;
            // Replaces the whole property set, so keys that are not in json are dropped;
            // Properties is then rebuilt over the new object.
            properties = JsonConvert.DeserializeObject<JObject>(json);
            Properties = new PropertyContainer(properties);
        }

        protected void UpdateProperties(FlowModelObject flowModelObject)
        {
            // Takes the other object's wrapper and a freshly compressed copy of its properties.
            // This object's own JObject, which the indexer and the PropertiesContent getter read,
            // is left as it was.
            Properties = flowModelObject.Properties;
            propertiesContent = flowModelObject.PropertiesContent;
        }

        private string ExtractWorkItemPropertiesAsJson()
        {
            // Reads the bytes that were set; when none were, it compresses the current properties.
            var content = propertiesContent ?? PropertiesContent;
            if (content is null)
                return string.Empty;

            using var memoryStream = new MemoryStream(content);
            using var deflateStream = new DeflateStream(memoryStream, CompressionMode.Decompress);
            using var streamReader = new StreamReader(deflateStream);
            // Reads the whole decompressed stream as text. StreamWriter writes UTF-8 by default,
            // which StreamReader reads by default.
            return streamReader.ReadToEnd();
        }

        private byte[] GetWorkItemPropertiesAsContent()
        {
            var json = GetProperties()?.ToString();
            // A null properties object yields an empty array rather than null.
            if (json is null)
                return Array.Empty<byte>();

            using var memoryStream = new MemoryStream();
            // The deflate stream is disposed before ToArray so its final block is flushed into
            // memoryStream. ToArray still works on a closed MemoryStream.
            using (var deflateStream = new DeflateStream(memoryStream, CompressionLevel.Optimal))
            using (var streamWriter = new StreamWriter(deflateStream))
            {
                streamWriter.Write(json);
                streamWriter.Flush();
            }
            return memoryStream.ToArray();
        }
    }
}
