/*
 * Checks that RequestProcessorWcfAgent puts exactly one slash between a bare-host base URL and
 * SplashPlayerService.svc.
 */
using System;
using Elnero.Playback.Client.Shared.Communication.Wcf;
using Xunit;

namespace Tests.Communication
{
    public class WcfAgentTests
    {
        /// <summary>
        /// This subclass exists only so the test can reach CreateServiceAddress.
        /// </summary>
        private class Agent : RequestProcessorWcfAgent
        {
            public Agent(string baseUrl, bool useCompression) : base(baseUrl, 1, 1, 1, 1, useCompression, null)
            {
            }

            public Uri Address => CreateServiceAddress();
        }

        [Fact]
        public void ServiceAddressHasOneSlashAfterBareHost()
        {
            Assert.Equal("http://cms.example/SplashPlayerService.svc", new Agent("http://cms.example", false).Address.ToString());
        }
    }
}
