using System.Runtime.Serialization;

namespace MELVENIX.One.Compute.Core.FlowModel
{
    /// <summary>
    /// Base class for application references 
    /// </summary>
    [DataContract]
    public abstract class ApplicationReference
    {
        /// <summary>
        /// Concrete kinds, such as packaged applications, derive from this.
        /// </summary>
        protected ApplicationReference()
        {
                
        }
    }
}
