/*
 * Service that builds an Agatha request and receives a response through OnResponse.
 */
using Agatha.Common;

namespace TorroRen.ServiceStack
{
	public interface IRequestResponseService
	{
		Request GetRequest();
		void OnResponse(Response response);
	}
}
