/*
 * Base for player requests, adding a legacy time alias and a processing hook.
 */
using System.ComponentModel;
using System.Runtime.Serialization;

namespace TorroRen.Common
{
    [DataContract(Namespace = "http://contracts.example/displayplayer/")]
    public abstract class BasePlayerRequest : BaseTorroRenRequest
    {
        [DataMember]
        [Description("Obselete. Use LocalTime instead.")]
        public long PlayerLocal
        {
            // Reads and writes go straight to LocalTime, so both names serialize the same value.
            get { return this.LocalTime; }
            set { this.LocalTime = value; }
        }

        /// <summary>
        /// Returns false here; subclasses may override it to report forced processing.
        /// </summary>
        public virtual bool IsRequestProcessingForced()
        {
            return false;
        }
    }
}
