/*
 * Empty base for player responses, sharing the player contract namespace.
 */
using System.Runtime.Serialization;

namespace TorroRen.Common
{
	[DataContract(Namespace = "http://contracts.example/displayplayer/")]
	public abstract class BasePlayerResponse : BaseTorroRenResponse
	{
	}
}
