using System.Runtime.Serialization;

namespace TorroRen.Common
{
    /// <summary>
    /// Used to transfer player request parameters to the playout service.
    /// </summary>
    [DataContract(Name="PlayerRequest")]
    public sealed class PlayerRequest : BasePlayerRequest
    {
        #region Required Fields

        [DataMember(Order = 0)]
        public string APIVersion { get; set; }

        [DataMember(Order = 1)]
        public string HardwareKey { get; set; }

        [DataMember(Order = 2)]
        public string MACAddress { get; set; }

        /// <summary>
        /// Forcing the processing even if not due.
        /// </summary>
        [DataMember(Order = 3)]
        public bool MustCreateConfigurationTasks { get; set; }

        public override bool IsRequestProcessingForced()
        {
            return MustCreateConfigurationTasks;
        }

        #endregion
    }
}
