/*
 * Carries a work item's output together with the job, item and parent ids and a batch number, so
 * the output can be matched to the item that produced it.
 */
using System.Runtime.Serialization;
using MELVENIX.One.Compute.Core.Serialization;

namespace MELVENIX.One.Compute.Core.FlowModel
{
    /// <summary>
    /// The output of a work item, stored with the item's ids.
    /// </summary>
    [DataContract]
    public class Result : IFlowModelItem, IResult
    {
        [DataMember]
        public string JobId { get; set; }

        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Tag { get; set; }

        [DataMember]
        public string ParentId { get; set; }

        [DataMember]
        public int BatchNumber { get; set; }

        [DataMember]
        public DataContainer Output { get; set; }

        /// <summary>
        /// Returns null when Output is unset. Otherwise decoding is left to DataContainer.Get,
        /// using the optional context.
        /// </summary>
        public T GetResult<T>(ISerializationContext serializationContext = null) where T : class
        {
            return Output?.Get<T>(serializationContext);
        }
    }
}
