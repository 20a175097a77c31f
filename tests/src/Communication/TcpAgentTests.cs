/*
 * Sends a batch of two HttpGetRequests through RequestProcessorTcpAgent to a one-shot server task
 * on a free loopback port. The server unpacks the batch, answers each request with NotFound when
 * its URL ends in "missing" and OK otherwise, and writes the responses back in the same framing.
 * The test expects the two statuses back in request order.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Agatha.Common;
using Agatha.Common.WCF;
using Elnero.Playback.Client.Shared.Communication.Tcp;
using TorroRen.Common;
using Xunit;

namespace Tests.Communication
{
    public class TcpAgentTests
    {
        [Fact]
        public void RequestBatchRoundTripsThroughTcpAgent()
        {
            // The request and response types are registered so that the binary serialisation on
            // both sides can handle them.
            KnownTypeProvider.Register(typeof(HttpGetRequest));
            KnownTypeProvider.Register(typeof(HttpGetResponse));
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The Cloud Extender's framing: length (int), compressed flag (bool), then the gzipped batch.
            var server = System.Threading.Tasks.Task.Run(() =>
            {
                using (var client = listener.AcceptTcpClient())
                using (var stream = client.GetStream())
                {
                    var reader = new BinaryReader(stream);
                    var length = reader.ReadInt32();
                    // The test requires the agent to send its batch compressed; an uncompressed
                    // batch fails here.
                    Assert.True(reader.ReadBoolean());
                    var requests = reader.ReadBytes(length).DeserializeRequestFromCompressedBinary();
                    var responses = requests.Cast<HttpGetRequest>()
                        .Select(r => (Response)new HttpGetResponse { StatusCode = r.Url.EndsWith("missing") ? HttpStatusCode.NotFound : HttpStatusCode.OK })
                        .ToArray().SerializeToCompressedBinary();
                    var writer = new BinaryWriter(stream);
                    // The reply mirrors the request framing: byte count, compressed flag, then the
                    // bytes.
                    writer.Write(responses.Length);
                    writer.Write(true);
                    writer.Write(responses);
                    writer.Flush();
                }
            });

            Response[] received;
            using (var agent = new RequestProcessorTcpAgent("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port))
            {
                received = agent.Process(new Request[] { new HttpGetRequest { Url = "http://cms/ok" }, new HttpGetRequest { Url = "http://cms/missing" } });
            }
            // Waits up to 10 s so that the server finishes before the listener is stopped.
            server.Wait(10000);
            listener.Stop();

            // "ok" gives OK and "missing" gives NotFound, so the order also proves that responses
            // are matched to requests by position.
            Assert.Equal(new[] { HttpStatusCode.OK, HttpStatusCode.NotFound }, received.Cast<HttpGetResponse>().Select(r => r.StatusCode).ToArray());
        }
    }
}
