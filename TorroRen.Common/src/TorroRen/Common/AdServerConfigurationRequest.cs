/*
 * Player request with no fields beyond those inherited from BasePlayerRequest.
 */
namespace TorroRen.Common
{
    public class AdServerConfigurationRequest : BasePlayerRequest
    {

    }
}
