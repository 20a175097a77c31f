using Elnero.Playback.Client.Shared.Communication.Interfaces;

namespace Elnero.Playback.Client.Shared.Communication.Http
{
    /// <summary>
    /// Gives helpers that send through curl when useCurl is set, through HttpWebRequest otherwise.
    /// </summary>
    public class HttpHelperFactory : IHttpHelperFactory
    {
        private readonly bool _useCurl;
        private readonly IWebProxyConfiguration _webProxyConfiguration;

        public HttpHelperFactory(bool useCurl, IWebProxyConfiguration webProxyConfiguration)
        {
            _useCurl = useCurl;
            _webProxyConfiguration = webProxyConfiguration;
        }

        public IHttpHelper GetHttpHelper()
        {
            return _useCurl ? (IHttpHelper)new CurlHttpHelper(_webProxyConfiguration) : new HttpHelper(_webProxyConfiguration);
        }
    }
}
