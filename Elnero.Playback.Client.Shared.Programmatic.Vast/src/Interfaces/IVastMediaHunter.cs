/*
 * Declares two ways to fetch VastInfo lists from an endpoint with request headers, the second also
 * sending a body and content type, both with a redirect count defaulting to zero.
 */
using Elnero.Playback.Client.Shared.Programmatic.Vast.Helpers;
using System.Collections.Generic;

namespace Elnero.Playback.Client.Shared.Programmatic.Vast.Interfaces
{
    public interface IVastMediaHunter
    {
        List<VastInfo> GetVastInfo(string endpointUrl, IDictionary<string, string> headers, int redirectCount = 0);
        List<VastInfo> GetVastInfo(string endpointUrl, IDictionary<string, string> headers, string data, string contentType, int redirectCount = 0);
    }
}
