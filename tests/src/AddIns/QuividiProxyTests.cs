using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using Elnero.Playback.Client.Shared.Enumerations;
using Elnero.Quividi.Quividi;
using Newtonsoft.Json.Linq;
using QuividiStandIn;
using TorroRen.Playlist.Interfaces;
using TorroRen.Playlist.Models;
using Xunit;

namespace Tests.AddIns
{
    public class QuividiProxyTests
    {
        [Fact]
        public void ProxyTellsTheSensorWhenADesignStartsAndStops()
        {
            var design = new Design { DesignID = Guid.NewGuid() };
            // The transparent proxy routes every IExecution call to ExecutionOf.Invoke, so only
            // Design has a value.
            var execution = (IExecution)new ExecutionOf(design).GetTransparentProxy();
            // Port 0 lets the listener pick a free port, which Sensor.Port then reports to the
            // proxy.
            using (var sensor = new Sensor(0))
            {
                var proxy = new QuividiProxy(new Dictionary<string, string>
                    { { "quividiAddressOverride", "127.0.0.1" }, { "quividiPortOverride", sensor.Port.ToString() } });
                try
                {
                    // The proxy connects in the background and drops what it is told before the socket opens.
                    Assert.True(SpinWait.SpinUntil(() =>
                    {
                        // ReadyToPlay is sent again on each round until one message arrives within
                        // 300 ms. Messages sent before the connection opens are lost, so a single
                        // send could miss. The whole wait is capped at 10 s.
                        proxy.View_OnExecutionProgress(this, execution, ExecutionProgress.ReadyToPlay);
                        return sensor.WaitForMessages(1, 300);
                    }, 10000));
                    proxy.View_OnExecutionProgress(this, execution, ExecutionProgress.Complete);
                    Assert.True(SpinWait.SpinUntil(() => sensor.Messages.Any(m => (string)JObject.Parse(m)["type"] == "stop"), 5000));
                }
                finally
                {
                    proxy.Dispose();
                }
                // The list is read after Dispose, so any stop sent while the proxy closed is
                // included.
                var messages = sensor.Messages.Select(JObject.Parse).ToList();
                Assert.Equal("start", (string)messages.First()["type"]);
                Assert.Equal("stop", (string)messages.Last()["type"]);
                Assert.All(messages, m => Assert.Equal(design.DesignID.ToString(), (string)m["clipid"]));
            }
        }

        [Fact]
        public void ReplyWithoutStatusIsReportedNotThrown()
        {
            Assert.Equal("{\"error\":\"busy\"}", new QuividiContentProtocol().HandleResponse("{\"error\":\"busy\"}"));
        }

        /// <summary>An IExecution that only has a Design.</summary>
        private class ExecutionOf : RealProxy
        {
            private readonly IDesign _design;

            public ExecutionOf(IDesign design) : base(typeof(IExecution))
            {
                _design = design;
            }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                // Only the Design getter returns the design; every other member returns null.
                return new ReturnMessage(call.MethodName == "get_Design" ? _design : null, null, 0, call.LogicalCallContext, call);
            }
        }
    }
}
