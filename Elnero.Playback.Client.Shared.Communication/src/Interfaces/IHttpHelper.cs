using System.Collections.Generic;

namespace Elnero.Playback.Client.Shared.Communication.Interfaces
{
    public interface IHttpHelper
    {
        /// <summary>
        /// Sends a GET and returns the body, or null when there is no content.
        /// </summary>
        string Get(string url, string contentType, IDictionary<string, string> headers);

        /// <summary>
        /// Sends the payload as a POST and returns the body, or null when there is no content.
        /// </summary>
        string Post(string url, string contentType, string payload, IDictionary<string, string> headers);
    }
}
