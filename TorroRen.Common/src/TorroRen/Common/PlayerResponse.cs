using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TorroRen.Common
{
    [DataContract]
    public sealed class PlayerResponse : BasePlayerResponse
    {
        #region Optional Fields

        /// <summary>
        /// When this is true, no tasks were added to the task list, because the player is doing no work.
        /// </summary>
        [DataMember(Order = 0)]
        public bool SkipProcessingOfCheckIn { get; set; }

        [DataMember(Order = 1)]
        public List<PlayerVariable> PlayerVariables { get; set; }

        #endregion
    }
    
    [DataContract]
    public sealed class PlayerVariable : BasePlayerResponse
    {
        #region Properties

        [DataMember]
        public System.Guid PlayerVariableID { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Value { get; set; }

        #endregion
    }
}
