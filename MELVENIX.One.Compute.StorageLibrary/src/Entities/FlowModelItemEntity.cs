namespace MELVENIX.One.Compute.StorageLibrary.Entities
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using MELVENIX.One.Compute.Core.FlowModel;
    using MELVENIX.One.Compute.Core.Serialization;
    using Newtonsoft.Json;

    /// <summary>
    /// The data storage entity for flow model items.
    /// </summary>
    public class FlowModelItemEntity : ICloneable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FlowModelItemEntity"/> class.
        /// </summary>
        public FlowModelItemEntity()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FlowModelItemEntity"/> class.
        /// </summary>
        /// <param name="workItem">The work item.</param>
        public FlowModelItemEntity(IFlowModelItem workItem)
        {
            this.JobId = workItem.JobId;
            this.Tag = workItem.Tag;
            this.WorkItemId = workItem.Id;
            this.BatchNumber = workItem.BatchNumber;
            this.ParentId = workItem.ParentId;

            // These settings must match the defaults in
            // StorageFlowModelService.DeserializeObjectFromJson so the content can be read back.
            var settings = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Objects,
                SerializationBinder = new MelvenixPrefixJsonSerializationBinder(),
                DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate,
            };

            var workItemJson = JsonConvert.SerializeObject(workItem, settings);
            using (var memoryStream = new MemoryStream())
            {
                // The writer and compressor must be closed before ToArray so the final deflate
                // block is in the buffer.
                using (var compressor = new DeflateStream(memoryStream, CompressionLevel.Optimal))
                using (var sw = new StreamWriter(compressor))
                {
                    // compress the json into a byte array
                    sw.Write(workItemJson);
                    sw.Flush();
                }

                this.WorkItemContent = memoryStream.ToArray();
            }
        }

        /// <summary>
        /// Gets or sets the formal job id.
        /// </summary>
        public string JobId { get; set; }

        /// <summary>
        /// Gets or sets the tag of the work item.
        /// </summary>
        public string Tag { get; set; }

        /// <summary>
        /// Gets or sets the work item Id.
        /// </summary>
        public string WorkItemId { get; set; }

        /// <summary>
        /// Gets or sets the work item parent Id.
        /// </summary>
        public string ParentId { get; set; }

        /// <summary>
        /// Gets or sets the batch number of the work item.
        /// </summary>
        public int BatchNumber { get; set; }

        /// <summary>
        /// Gets or sets the work item content.
        /// </summary>
        public byte[] WorkItemContent { get; set; }

        /// <inheritdoc/>
        public virtual object Clone()
        {
            // Shallow copy: the clone shares the same WorkItemContent array.
            return MemberwiseClone();
        }

        /// <summary>
        /// Extract the work item content into Json.
        /// </summary>
        /// <returns>The work item content as a json string.</returns>
        public string ExtractWorkItemContentAsJson()
        {
            if (this.WorkItemContent == null)
            {
                // Missing content gives an empty string instead of throwing.
                return string.Empty;
            }

            using (var memoryStream = new MemoryStream(this.WorkItemContent))
            using (var decompressor = new DeflateStream(memoryStream, CompressionMode.Decompress))
            using (var streamReader = new StreamReader(decompressor))
            {
                return streamReader.ReadToEnd();
            }
        }
    }
}
