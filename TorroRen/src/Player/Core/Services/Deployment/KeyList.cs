using System.Collections.Generic;

namespace Player.Core.Services.Deployment
{
    /// <summary>
    /// Read by KeyValidator from the TorroRen assembly of an update package: the public keys its
    /// assemblies may be signed with (besides the running executable's own key) and the file names
    /// exempt from the check. This build trusts no key and exempts no file, so an update package is
    /// refused by the key check.
    /// </summary>
    public static class KeyList
    {
        public static List<byte[]> Keys { get; } = new List<byte[]>();

        public static List<string> Exceptions { get; } = new List<string>();
    }
}
