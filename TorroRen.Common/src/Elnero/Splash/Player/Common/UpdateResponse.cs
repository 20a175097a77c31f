using TorroRen.Common;
using System;
using System.Runtime.Serialization;

namespace Elnero.Splash.Player.Common
{
    [DataContract]
    public sealed class UpdateResponse : BasePlayerResponse
    {
        /// <summary>
        /// Order = 0 places Version first, as in the TorroRen type.
        /// </summary>
        [DataMember(Order = 0)]
        public Version Version { get; set; }
    }
}
