/*
 * Checks that Resolve returns false on a Linux host whose /etc/os-release lacks ID=ubuntu. The
 * first assertion fails on Ubuntu.
 */
using System.IO;
using Elnero.Playback.Client.Shared.Helpers.Mono.System.Windows.Forms.Resolver;
using Xunit;

namespace Tests.Shared
{
    public class MonoJpegIssueResolverTests
    {
        [Fact]
        public void ResolveSkipsTheFixOnALinuxThatIsNotUbuntu()
        {
            Assert.DoesNotContain("ID=ubuntu", File.ReadAllText("/etc/os-release"));
            Assert.False(MonoJpegIssueResolver.Resolve());
        }
    }
}
