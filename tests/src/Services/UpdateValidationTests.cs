using System;
using System.IO;
using TorroRen.Playlist;
using Xunit;

namespace Tests.Services
{
    public class UpdateValidationTests
    {
        /// <summary>
        /// The key check of an unpacked update package, as Validator runs it: a KeyValidator in a
        /// domain of its own reads the trusted keys from the package's TorroRen.dll (the shipped
        /// KeyList) besides the running program's own key (here xunit's), then checks each file.
        /// </summary>
        [Fact]
        public void PackageWithoutATrustedKeyIsRefused()
        {
            var bin = Path.GetDirectoryName(new Uri(typeof(PlaylistService).Assembly.CodeBase).LocalPath);
            var package = Path.Combine(Path.GetTempPath(), "update-" + Guid.NewGuid().ToString("N"));
            var domain = Harness.CreateDomain("KeyValidator", new AppDomainSetup { ApplicationBase = bin });
            try
            {
                Directory.CreateDirectory(package);
                foreach (var file in new[] { "TorroRen.dll", "Newtonsoft.Json.dll", "xunit.assert.dll" })
                    File.Copy(Path.Combine(bin, file), Path.Combine(package, file));
                var keyValidator = domain.CreateInstanceAndUnwrap(typeof(PlaylistService).Assembly.GetName().Name, "Player.Core.Services.Deployment.KeyValidator");
                var type = keyValidator.GetType();
                type.GetMethod("GenerateKeyList").Invoke(keyValidator, new object[] { Path.Combine(package, "TorroRen.dll"), typeof(Assert).Assembly.GetName().GetPublicKey() });
                bool Passes(string file) => (bool)type.GetMethod("Validate").Invoke(keyValidator, new object[] { Path.Combine(package, file) });

                Assert.False(Passes("Newtonsoft.Json.dll"));
                Assert.False(Passes("TorroRen.dll"));
                Assert.True(Passes("xunit.assert.dll"));
            }
            finally
            {
                AppDomain.Unload(domain);
                Directory.Delete(package, true);
            }
        }
    }
}
